/*
 * Holds program-wide settings and lookup helpers as statics: a version string built from fixed
 * numbers and a platform tag, central host and console addresses, conversion between byte counts
 * and short size strings, lenient yes/true parsing, and nested classes of string codes. Most
 * nested classes pair their codes with a lookup or a validity check that compares exactly, so
 * callers must pass codes as stored, with matching case. Nothing holds instance state; everything
 * is read or changed through the types themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telreria
{
    public class Consts
    {
        public static string SelfHostedName         = "Production";
		public static DateTime SelfHostExpire       = DateTime.MaxValue;
		public static readonly bool SelfHosted = false;
		private static string VersionPlatform       = (Platform ?? "");
        public static bool CommandLineSetCentralHost= false;

        public static Guid DemoClientGuid       = Guid.Parse("11111111-1111-1111-1111-111111111111");
        /// <summary>
        /// A const is copied into callers at compile time and cannot change, while
        /// CentralHostAddress below is a mutable static that starts at the same value.
        /// </summary>
        public const string FallBackCentralHostAddress = "https://ch001.centralhost.example/";
        public static string CentralHostAddress     = "https://ch001.centralhost.example/";
        public static string ManagementConsoleAddress = "https://mc002.console.example/";
        public static int OTPByteLengthDefault  = 20;
        public static int OTPByteLengthMin      = 20;
        public const int PassphraseMinimumLength = 8;


        /// <summary>
        /// The minor number is padded to three digits; the values below give "5.583", and a minor
        /// of 7 would give "5.007".
        /// </summary>
        public static string BaseVersionString
        {
            get
            {
                return BaseMajorVersion.ToString() + "." + BaseMinorVersion.ToString("000");
            }
        }
        public static int BaseMajorVersion  { get { return 5; }}
        public static int BaseMinorVersion  { get { return 583; } }

        public static Guid SelfHostGuid 
        { 
            get 
            { 
                return Guid.NewGuid(); 
            } 
        }
        /// <summary>
        /// Parts join with no separator, so "5.583" and "server" give "5.583server"; SelfHostedName
        /// is added only when SelfHosted is set.
        /// </summary>
        public static string Version
        {
            get
            {
                return BaseVersionString +
                    Platform +
                    (SelfHosted ? SelfHostedName : "") 
                    ;
            }
        }
        /// <summary>
        /// Version reads this on every access, so changing it changes all later version strings.
        /// </summary>
        public static string Platform = "server";
        #region TimeAndSizeCalculations
        /// <summary>
        /// Uses binary 1024 steps with strict greater-than, so exactly 1024 stays "1024b"; 1536
        /// gives "1.5 Kb" and 3221225472 gives "3.0 Gb". Values below 1024 are truncated to an int,
        /// with no space before "b". The "0.0" format uses the current culture's decimal separator.
        /// </summary>
        public static string FormatDriveSizeTGMKByte(double v)
        {
            if (v > (1024.0 * 1024.0 * 1024.0 * 1024.0))
            {
                return (v / (1024.0 * 1024.0 * 1024.0 * 1024)).ToString("0.0") + " Tb";
            }
            if (v > (1024.0 * 1024.0 * 1024.0))
            {
                return (v / (1024.0 * 1024.0 * 1024.0)).ToString("0.0") + " Gb";
            }
            if (v > (1024.0 * 1024.0))
            {
                return (v / (1024.0 * 1024.0)).ToString("0.0") + " Mb";
            }
            if (v > (1024.0))
            {
                return (v / (1024.0)).ToString("0.0") + " Kb";
            }
            return ((int)v).ToString() + "b";
        }
        /// <summary>
        /// Reverses FormatDriveSizeTGMKByte for scaled values: "1.5 Kb" splits into "1.5" and "Kb"
        /// and gives 1536. Input that is not exactly two space-separated parts, such as "1024b",
        /// returns 0; an unparsable number gives 0, and an unknown unit leaves the number unscaled.
        /// The unit match ignores case; null input throws.
        /// </summary>
        public static double GetDriveSizeTGMKByte(string size_str)
        {
            double retval = 0.0;
            string[] split = size_str.Split(' ');
            if (split.Length == 2)
            {
                Double.TryParse(split[0], out retval);
                if (split[1].ToLower() == "kb")
                {
                    retval *= (1024.0);
                }
                if (split[1].ToLower() == "mb")
                {
                    retval *= (1024.0 * 1024.0);
                }
                if (split[1].ToLower() == "gb")
                {
                    retval *= (1024.0 * 1024.0 * 1024.0);
                }
                if (split[1].ToLower() == "tb")
                {
                    retval *= (1024.0 * 1024.0 * 1024.0 * 1024);
                }
            }
            return retval;
        }
        #endregion
        /// <summary>
        /// Null or empty returns the blank argument; otherwise "1", or "yes", "y" or "true" in any
        /// case, is true, and anything else, including " yes" with a leading space, is false.
        /// </summary>
        public static bool IsStringYesOneTrue(string str, bool blank = false)
        {
            if (string.IsNullOrEmpty(str))
                return blank;
            if (str == "1")
                return true;
            if (string.Compare(str, "yes", true) == 0)
                return true;
            if (string.Compare(str, "y", true) == 0)
                return true;
            if (string.Compare(str, "true", true) == 0)
                return true;
            return false;
        }
        /// <summary>
        /// Null throws because ToLower is called on it, and whitespace-only text does not count as
        /// empty.
        /// </summary>
        public static bool IsStringYesOrEmpty(string value)
        {
            return value.ToLower() == "yes" || value == "";
        }
        /// <summary>
        /// Case-insensitive, e.g. "Force" is true; null throws.
        /// </summary>
        public static bool IsStringSuggestOrForce(string value)
        {
            return value.ToLower() == "suggest" || value.ToLower() == "force";
        }
        public class AccountType
        {
            public static readonly string LocalMachine  = "LocalMachine";
            public static readonly string Domain        = "Domain";
            public static readonly string AzureAD       = "AzureAD";

            public static readonly string Shared        = "Shared";
            /// <summary>
            /// Shared variants are "Shared" joined to the base type with no separator, e.g.
            /// "SharedDomain".
            /// </summary>
            public static readonly string SharedLocalMachine = Shared + Consts.AccountType.LocalMachine;
            public static readonly string SharedDomain  = Shared + Consts.AccountType.Domain;
            public static readonly string SharedAzureAD = Shared + Consts.AccountType.AzureAD;
			/// <summary>
			/// The cases compare literal text rather than the fields above, so changing a field's
			/// value means editing these cases too. Matching is case-sensitive, and anything
			/// unmatched, including a code such as "D-P", comes back unchanged.
			/// </summary>
			public static string AccountTypeToCode(string accountType)
			{
				switch (accountType)
				{
					case ("AzureAD"): return "A-P";
					case ("Domain"): return "D-P";
					case ("LocalMachine"): return "L-P";
					case ("SharedAzureAD"): return "A-L";
					case ("SharedDomain"): return "D-L";
					case ("SharedLocalMachine"): return "L-L";
					default: return accountType;
				}
			}

			/// <summary>
			/// The empty key maps to an empty description, so a blank account type is found rather
			/// than missed.
			/// </summary>
			public static readonly Dictionary<string, string> AccountTypeDescriptions = new Dictionary<string, string>() {
                    {LocalMachine, "PAM LocalMachine" },
                    {Domain, "PAM Domain" },
                    {AzureAD, "PAM AzureAD" },
                    {SharedLocalMachine, "LAPS LocalMachine" },
                    {SharedDomain, "LAPS Domain" },
                    {SharedAzureAD, "LAPS AzureAD" },
                    {"",""}
                };
            /// <summary>
            /// Unknown types also give "", so the result alone does not tell a blank type from an
            /// unknown one; a null key throws from ContainsKey.
            /// </summary>
            public static string AccountTypeToDescription(string accountType)
            {
                if (AccountTypeDescriptions.ContainsKey(accountType))
                    return AccountTypeDescriptions[accountType];
                return "";
            }
        }
        /// <summary>
        /// Static is private, so outside code sees only JIT and Managed, yet a stored "Static"
        /// value is still described and counted as managed.
        /// </summary>
        public class AgentType
        {
            public static readonly string JIT     = "JIT";       // Just In Time - Password is only viewable during the session
            static readonly string Static = "Static";    // deprecated
            public static readonly string Managed = "Managed";   // Password stays with Desktop, And kept reset in inactive desktops (like rotator)

            /// <summary>
            /// The empty key and both managed codes all read "Managed", so a blank agent type is
            /// displayed as managed.
            /// </summary>
            public static readonly Dictionary<string, string> AgentTypeDescriptions = new Dictionary<string, string>() {
                { JIT, "Just-In-Time" },
                { Static, "Managed"},
                { Managed, "Managed"},
                {"","Managed"}
                };
            public static bool IsManaged(string agentType)
                { return agentType == Managed || agentType == Static; }
            public static bool IsJustInTime(string agentType) 
                { return agentType == JIT; }
            /// <summary>
            /// Unlike AccountTypeToDescription, an unknown code comes back unchanged rather than as
            /// "".
            /// </summary>
            public static string AgentTypeToDescription(string agentType)
            {
                if (AgentTypeDescriptions.ContainsKey(agentType))
                    return AgentTypeDescriptions[agentType];
                return agentType;
            }
        }
        public class AccountStatus
        {
            public static readonly string enable        = "enable";
            public static readonly string disable       = "disable";
            /// <summary>
            /// The jit values use dots in their text, e.g. "jit.in.use", where the field names use
            /// underscores.
            /// </summary>
            public static readonly string jit_disable   = "jit.disable";
            public static readonly string jit_enable    = "jit.enable";
            public static readonly string jit_in_use    = "jit.in.use";
            public static readonly string jit_enabling  = "jit.enabling";
            public static readonly string jit_disabling = "jit.disabling";
        }
        public class TechStatus
        {
            public static readonly string newTech = "new";
            public static readonly string active = "active";
            public static readonly string keychange = "keychange";
            public static readonly string pending = "pending"; // waiting for local accounts admin approval, 
                                                               // not in azuread since anticipated registration is done freerange
            public static readonly string disable = "disable";
            public static readonly string delete = "delete";
        }
        public class OptionSetFrom
        {
            public static readonly string agent = "agent";
            public static readonly string console = "console";
            public static readonly string never = "never";
        }
        public class VaultAccess
        {
            public static readonly string visible = "visible";
            public static readonly string hidden = "hidden";
            /// <summary>
            /// Keys are the stored codes and values their display labels, e.g. "hidden" maps to
            /// "Hidden".
            /// </summary>
            public static readonly Dictionary<string, string> Values = new Dictionary<string, string>() {
                {visible, "Visible" },
                {hidden, "Hidden" }
            };

            /// <summary>
            /// Exact, case-sensitive key match, so the label "Visible" is not a valid code.
            /// </summary>
            public static bool IsValid(string value)
            {
                return Values.Any(pair => pair.Key == value);
            }
            public static string ToFriendly(string code)
            {
                if (!Values.ContainsKey(code))
                    return visible;// default
                return Values[code];
            }
        }
        public class ReleaseStability
        {
            public static readonly string General = "general";
            public static readonly string Beta = "beta";
            public static readonly string Test = "test";
            /// <summary>
            /// Exact, case-sensitive comparison: "beta" is accepted and "Beta" rejected; null
            /// simply returns false.
            /// </summary>
            public static bool Valid(string stability)
            {
                return (stability == General ||
                        stability == Beta ||
                        stability == Test);
            }
        }
        public class ReleaseProduct
        {
            public static readonly string TechClient = "techclient";
            public static readonly string Agent = "agent";
            public static readonly string CentralHost = "centralhost";
            public static readonly string ManagementConsole = "managementconsole";
            /// <summary>
            /// Same exact matching: "centralhost" is valid, "CentralHost" is not.
            /// </summary>
            public static bool Valid(string product)
            {
                return (product == TechClient ||
                        product == Agent ||
                        product == CentralHost ||
                        product == ManagementConsole);
            }
        }
        public class ReleasePlatform
        {
            public static readonly string Windows = "windows";
            public static readonly string MacOS = "macos";
            public static readonly string Azure = "azure";
            /// <summary>
            /// Only the lowercase "windows", "macos" and "azure" pass.
            /// </summary>
            public static bool Valid(string platform)
            {
                return (platform == Windows ||
                        platform == MacOS ||
                        platform == Azure);
            }
        }
	}
}
