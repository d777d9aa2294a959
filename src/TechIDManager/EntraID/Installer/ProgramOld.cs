/*
 * Drives a console setup that registers an Entra ID tenant as a secondary agent with a central
 * host, either as a fresh install or by converting a legacy installation found through Azure
 * Resource Manager. Main reads the ClientGuid, requires an already-installed primary agent's
 * public key, picks the commercial or US government cloud, then gets Graph and ARM tokens through
 * the Azure CLI. Each secret sent to the central host (client id and secret, service principal id,
 * tenant id, domain private key) is encrypted with that primary public key before posting. The
 * static URL bases and tokens are shared state: the cloud choice must be made before any token
 * request or Graph, ARM or CLI call.
 */
using Microsoft.Graph;
using System.Diagnostics;
using System.IO;
using System.Net;
using TechIDManager.EntraID.Shared;
using System;
using Telreria;
using Microsoft.VisualBasic;
using Telreria.BasicLogger;
using Azure.Identity;
using Azure.Core;
using Telreria.Shared.MailKind;
using Telreria.RESTData;
using System.Net.Http.Json;
using static System.Net.Mime.MediaTypeNames;
using System.Text.Json;

namespace TechIDManager.EntraID.Installer
{
    public class ProgramOld
	{
        /// <summary>
        /// Folder under the user profile that holds ClientGuid.txt, the remembered default for the
        /// next run.
        /// </summary>
        public static string RSPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\TelreriaSoftware\TechIDManager.EntraID";
        static string AzureARMToken = "";
        static string AzureToken = "";
        /// <summary>
        /// Commercial endpoints by default; Main swaps both bases when the government cloud is
        /// chosen, and every later token request and URL uses whichever value is current.
        /// </summary>
        static string AzureURLBase = "https://graph.microsoft.com/";
        static string AzureARMURLBase = "https://management.azure.com/";
        static bool AzureGovernment = false;
        /// <summary>
        /// Cached path of the Azure CLI; stays null until LocateAzExecutable finds it.
        /// </summary>
        public static string az;
        



#pragma warning disable CS0618 // Type or member is obsolete
        /// <summary>
        /// Offers the saved ClientGuid as the default and uses it if the user just presses Enter.
        /// It throws if the answer and the saved value are both empty, or if the answer does not
        /// parse as a Guid. Only a valid value is written back to the file, creating the folder
        /// first if needed.
        /// </summary>
        public static string GetClientGuid()
        {
            string ClientGuid = "";
            string ClientGuid_file = Path.Combine(RSPath, "ClientGuid.txt");
            if (File.Exists(ClientGuid_file))
            {
                ClientGuid = File.ReadAllText(ClientGuid_file).Trim();
            }
            Console.Write("Enter your ClientGuid (default: " + ClientGuid + "):");
            string InputString = Console.ReadLine();
            if (string.IsNullOrEmpty(InputString))
                InputString = ClientGuid;
            if (string.IsNullOrEmpty(InputString))
            {
                Console.WriteLine("ClientGuid required");
                throw new Exception("ClientGuid required");
            }
            Guid tempguid;
            if (!Guid.TryParse(InputString, out tempguid))
            {
                Console.WriteLine("Invalid ClientGuid");
                throw new Exception("ClientGuid required");
            }
            ClientGuid = InputString;
            Directory.CreateDirectory(RSPath);
            File.WriteAllText(ClientGuid_file, ClientGuid);
            return ClientGuid;
        }


        public static async Task Main(string[] args)
        {
            // Replaces the REST client's logger with a no-op, so its log output is dropped.
            Telreria.RESTClient.LoggingFunction = delegate (string x, LogLevels y) { return; };
            

            string ClientGuid = GetClientGuid();

            Telreria.Shared.REST.CentralHost centralhost = new Telreria.Shared.REST.CentralHost(ClientGuid);

            // A secondary install only makes sense beside a primary agent, whose public key the
            // central host returns; an empty result ends the run before any Azure work is done.
            string primarycert = centralhost.domain.GetAzurePrimaryPublicKey();
            if (string.IsNullOrEmpty(primarycert))
            {
                Console.WriteLine("No Azure Primary Agent installed. Install that first.");
                return;
            }

            // Holds only the primary agent's public key; it encrypts every "enc." option posted
            // below.
            Telreria.RSA rsapub = new RSA();
            rsapub.PublicKey = primarycert;

            // Cloud selection comes first because it changes the Graph and ARM bases and the Azure
            // CLI's cloud, and both token requests that follow depend on those.
            string a = AskYNQuestion("Is this a GCC or GCC-High Azure tenant?", "n");
            if ("y" == a)
            {
                AzureGovernment = true;
                AzureURLBase = "https://graph.microsoft.us";
                AzureARMURLBase = "https://management.usgovcloudapi.net/";
                await RunAzCmd("cloud set --name AzureUSGovernment");
                Console.WriteLine("Using GCC/GCC-High Azure");
            }
            else
            {
                await RunAzCmd("cloud set --name AzureCloud");
                Console.WriteLine("Using Commercial Azure");
            }
            // This call also performs "az login", so it must run before
            // GetARMAccessTokenFromAzureCLI, which reuses the CLI session. An empty Graph token
            // ends the run.
            AzureToken = await GetAccessTokenFromAzureCLI();
            if (string.IsNullOrEmpty(AzureToken))
                return;
            AzureARMToken = await GetARMAccessTokenFromAzureCLI();

            ResourceGroupSearch results;
            results = new ResourceGroupSearch(AzureARMToken, AzureARMURLBase);
            // Each resource group this search returns is treated as a legacy installation.
            // Accepting conversion of any one of them hands off to ConvertToSecondary and ends
            // Main.
            await results.FindResourceGroupsAsync("techidmgr");
            foreach (ResourceGroupSearch.Data rg in results.ResourceGroups)
            {
                Console.WriteLine("There appears to be an existing legacy TechIDManager installation named (" + rg.ResourceGroupName + ")");
                String a1 = AskYNQuestion("Do you want to convert it to a secondary TechIDManager installation.", "y");
                if ("y" == a1)
                {
                    await ConvertToSecondary(centralhost, rg, rsapub);
                    return;
                }

            }
            // When legacy groups exist but the user declined to convert all of them, a new install
            // is refused.
            if (results.ResourceGroups.Count > 0)
            {
                Console.WriteLine("Can't install another instance of TechIDManager.EntraID.");
                Console.WriteLine("Done. Press any key to exit.");
                Console.ReadKey();
                return;
            }

            a = AskYNQuestion("Do you want to install a TechIDManager.EntraID installation.", "y");
            if ("n" == a)
            {
                return;
            }


            GraphServiceClient graphClient;
            Dictionary<string, string> results2;

            // Every Graph request gets the CLI-issued Graph token as its bearer header.
            graphClient = new GraphServiceClient(new DelegateAuthenticationProvider(requestMessage =>
            {
                requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", AzureToken);
                return Task.CompletedTask;
            }));


            // Creates the app registration and its service principal, then gives that principal
            // the Global Administrator role; the returned dictionary is read by its display keys
            // further down.
            results2 = await AzureAppRegistration.CreateAzureApplicationAsync(graphClient, "TechIDManager.EntraID.Secondary");
            await AzureAppRegistration.AssignGlobalAdministratorRoleAsync(graphClient, results2["Service principal ID"]);

            var domains = await graphClient.Domains.Request().GetAsync();
            Console.WriteLine("Possible domains:");
            string DefaultTenantID = "";
            bool IsGood;
            // The default is the shortest domain containing ".onmicrosoft."; for example, between
            // "abc.mail.onmicrosoft.com" and "abc.onmicrosoft.com" the second wins. On a tie in
            // length the first one listed is kept.
            foreach (var d in domains)
            {
                Console.WriteLine(d.Id);
                if (d.Id.Contains(".onmicrosoft."))
                {
                    if (d.Id.Length < DefaultTenantID.Length || DefaultTenantID == "")
                        DefaultTenantID = d.Id;
                }
            }
            Console.WriteLine("Which domain do you want to use? (default: " + DefaultTenantID + ")");
            string TenantID = Console.ReadLine();
            if (string.IsNullOrEmpty(TenantID))
                TenantID = DefaultTenantID;

            IsGood = false;
            // The typed name is matched without regard to case and replaced by the domain's own
            // spelling; a name not in the list ends the run.
            foreach (var d in domains)
            {
                if (TenantID?.ToLower() == d.Id.ToLower())
                {
                    TenantID = d.Id;
                    IsGood = true;
                    break;
                }
            }
            if (!IsGood)
            {
                Console.WriteLine("Error: Not a valid domain");
                return;
            }

            var orgs = await graphClient.Organization.Request().GetAsync();
            // The first organization's Id is the tenant GUID; it becomes the central host's
            // DomainGuid, while TenantID keeps the chosen domain name.
            var TenantID2 = orgs.CurrentPage[0].Id.ToString();
            var organization = orgs.CurrentPage[0].DisplayName.ToString();

            centralhost.DomainGuid = Guid.Parse(TenantID2);



            // A new 2048-bit key pair for this domain: the private half is set on the central host
            // before registration, and the public half is sent with PostInfo.
            Telreria.RSA rsapriv = new RSA();
            rsapriv.CreateKey(2048);
            centralhost.DomainPrivateKey = rsapriv.PrivateKey;

            Telreria.RESTData.SimpleReturn DomainResults = centralhost.domain.PostNew();
            // A duplicate DomainGuid is reported separately so the user knows to remove the
            // existing agent first.
            if (!DomainResults.Success && DomainResults.Message.Contains("DomainGuid already in use"))
            {
                Console.WriteLine("DomainGuid (" + TenantID2 + ") already in use. Delete the existing agent from the Management Console or Contact support@vendor.example");
                return;
            }
            if (!DomainResults.Success)
            {
                Console.WriteLine("Error: The domain could not be registered. " + DomainResults.Message);
                return;
            }




            centralhost.domain.PostInfo(TenantID ?? "", organization, rsapriv.PublicKey);

            centralhost.domain.PostOption("enc.ClientId", rsapub.EncryptS(results2["Application (client) ID"]));
            centralhost.domain.PostOption("enc.ServicePrincipalId", rsapub.EncryptS(results2["Service principal ID"]));
            centralhost.domain.PostOption("enc.ClientSecret", rsapub.EncryptS(results2["Client secret"]));
            // The private key is stored Base64 of its UTF-8 text, the same form ConvertToSecondary
            // decodes from the legacy TechIDManager.DomainPrivateKey setting.
            var temp = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(rsapriv.PrivateKey));
            centralhost.domain.PostOption("enc.DomainPrivateKey", rsapub.EncryptS(temp));
            centralhost.domain.PostOption("enc.TenantId", rsapub.EncryptS(TenantID2));
            centralhost.domain.PostOption("ClientGuid", ClientGuid);
            centralhost.domain.PostOption("CentralHostAddress", centralhost.BaseAddress?.ToString() ?? "");

            centralhost.domain.PostOption("DomainGuid", TenantID2);
            centralhost.domain.PostOption("AccountType", Consts.AccountType.AzureAD);
            // The "usgov" marker is posted only for the government cloud; commercial installs post
            // nothing under this key.
            if (AzureGovernment)
                centralhost.domain.PostOption("AzureGraphCloud", "usgov");

            // Any answer other than y or yes stores "0".
            centralhost.domain.PostOption("JustInTime", AskYNQuestion("Should these accounts be JustInTime? (y/n)", "n") == "y" ? "1" : "0");
            centralhost.domain.PostOption(Consts.SettingConst.FriendlyName, AskQuestion("What is the " + Consts.SettingConst.FriendlyName + "?", ""));
            centralhost.domain.PostOption("RmmName", AskQuestion("What is the " + Consts.SettingConst.FriendlyName + "?", ""));
            centralhost.domain.PostOption("DisplayName", AskQuestion("What is the " + Consts.SettingConst.FriendlyName + "?", ""));
            centralhost.domain.PostOption("AccountDescription", AskQuestion("What is the " + Consts.SettingConst.FriendlyName + "?", ""));

            // Only a hybrid domain is asked for the HybridDomainGuid setting.
            a = AskYNQuestion("Is this a hybrid domain?", "n");
            if ("y" == a)
            {
                centralhost.domain.PostOption("Hybrid", "Yes");
                centralhost.domain.PostOption(Consts.SettingConst.HybridDomainGuid, AskQuestion("What is the " + Consts.SettingConst.HybridDomainGuid + "?", ""));
            }
            else
                centralhost.domain.PostOption("Hybrid", "No");

            centralhost.domain.PostOption(Consts.SettingConst.HourToRun, AskQuestion("What is the " + Consts.SettingConst.HourToRun + "?", ""));

            centralhost.domain.PostOption("LogLevel", "1");
            // Registers the call URL as the primary-agent placeholder followed by the escaped
            // tenant GUID.
            centralhost.domain.PostCallURL("{azureprimary}&DomainGuid=" + Uri.EscapeDataString(TenantID2));


            Console.WriteLine("Done. Press any key to exit.");
            Console.ReadKey();

        }

        /// <summary>
        /// Moves a legacy installation's settings to the central host as a secondary agent, then
        /// creates a new app registration whose credentials replace the old ones.
        /// </summary>
        public static async Task ConvertToSecondary(Telreria.Shared.REST.CentralHost centralhost, ResourceGroupSearch.Data ResourceGroup, Telreria.RSA paprsa)
        {
            Console.WriteLine("Reading existing setup...");
            GraphServiceClient graphClient;
            graphClient = new GraphServiceClient(new DelegateAuthenticationProvider(requestMessage =>
            {
                requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", AzureToken);
                return Task.CompletedTask;
            }));
            // Starts with the signed-in tenant's GUID; a TechIDManager.DomainGuid app setting
            // later overrides it.
            var orgs = await graphClient.Organization.Request().GetAsync();
            var TenantID2 = orgs.CurrentPage[0].Id.ToString();
            centralhost.DomainGuid = Guid.Parse(TenantID2);
            string subscriptionId = ResourceGroup.SubscriptionId;
            string resourceGroupName = ResourceGroup.ResourceGroupName;
            string functionAppName = ResourceGroup.FunctionAppName;
            // App settings are read through ARM's "list" action, which takes a POST; the URL is
            // built from the resource group's subscription, name and function app.
            string appSettingsUrl = $"{AzureARMURLBase}subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Web/sites/{functionAppName}/config/appsettings/list?api-version=2022-03-01";


            var request = new HttpRequestMessage(HttpMethod.Post, appSettingsUrl)
            {
                Headers =
                {
                    Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AzureARMToken)
                }
            };

            Dictionary<string, string> results;
            using (HttpClient httpClient = new HttpClient())
            {
                HttpResponseMessage response = await httpClient.SendAsync(request);
                // Any non-success status throws here, before anything is posted to the central
                // host.
                response.EnsureSuccessStatusCode();
                string jsonResponse = await response.Content.ReadAsStringAsync();
                Console.WriteLine("Function App Settings:");
                // Parse the JSON response
                JsonElement doc = JsonDocument.Parse(jsonResponse).RootElement;
                // Each app setting is one property of the "properties" object, with its name as
                // the key. A JSON null value becomes an empty string below.
                JsonElement properties = doc.GetProperty("properties");

                string cmdkey = "techidmanager.";
                // Iterate over JSON properties
                Console.WriteLine("Function App Settings:");
                Telreria.RSA rsapriv = new Telreria.RSA();
                rsapriv.CreateKey(2048);

                // First pass: only sets the central host's DomainPrivateKey and DomainGuid from
                // the legacy settings, so both are in place before the second pass posts anything.
                // Keys are matched without regard to case.
                foreach (JsonProperty Key in properties.EnumerateObject())
                {
                    var key = Key.Name;
                    var value = Key.Value;
                    string FinalValue = value.GetString() ?? "";

                    if (key.ToLower().StartsWith(cmdkey))
                    {

                        if (string.Compare(key, "TechIDManager.DomainPrivateKey", true) == 0)
                            Console.WriteLine("found " + key + " = <hidden>");
                        else
                            Console.WriteLine("found " + key + " = " + FinalValue);
                        if (string.Compare(key, "TechIDManager.DomainPrivateKey", true) == 0)
                        {
                            // Decode the Base64 string to a byte array
                            byte[] privateKeyBytes = Convert.FromBase64String(FinalValue);

                            // Convert the byte array to a UTF-8 string
                            string privateKey = rsapriv.PrivateKey = System.Text.Encoding.UTF8.GetString(privateKeyBytes);

                            centralhost.DomainPrivateKey = privateKey;
                        }

                        if (string.Compare(key, "TechIDManager.DomainGuid", true) == 0)
                        {
                            centralhost.DomainGuid = Guid.Parse(FinalValue);
                        }

                    }
                }




                // Second pass: posts each setting whose name starts with the prefix. For example,
                // TechIDManager.HourToRun is posted as HourToRun, because the 14-character prefix
                // is cut off. The domain private key is posted encrypted and still in Base64 form.
                // DomainGuid, CallURL and ClientGuid are skipped; the call URL is set again below,
                // and the Guids are already known to the central host.
                foreach (JsonProperty Key in properties.EnumerateObject())
                {
                    var key = Key.Name;
                    var value = Key.Value;
                    string FinalValue = value.GetString() ?? "";

                    if (key.ToLower().StartsWith(cmdkey))
                    {
                        if (string.Compare(key, "TechIDManager.DomainPrivateKey", true) == 0)
                        {
                            Console.WriteLine("Posting : " + key + " = <hidden>");
                            centralhost.domain.PostOption("enc.DomainPrivateKey", paprsa.EncryptS(FinalValue));
                        }
    
                        else if (string.Compare(key, "TechIDManager.DomainGuid", true) == 0)
                        {
                            Console.WriteLine("Not posting " + key);
                        }
                        else if (string.Compare(key, "TechIDManager.CallURL", true) == 0)
                        {
                            Console.WriteLine("Not posting " + key);
                        }
                        else if (string.Compare(key, "TechIDManager.ClientGuid", true) == 0)
                        {
                            Console.WriteLine("Not posting " + key);
                        }
                        else
                        {
                            Console.WriteLine("Posting : " + key + " = " + FinalValue);
                            centralhost.domain.PostOption(key.Substring(cmdkey.Length), FinalValue);
                        }


                    }




                }
                // A new app registration is always created, and its encrypted credentials
                // overwrite the "enc." options the legacy setup might have supplied.
                results = await AzureAppRegistration.CreateAzureApplicationAsync(graphClient, "TechIDManager.EntraID.Secondary");
                await AzureAppRegistration.AssignGlobalAdministratorRoleAsync(graphClient, results["Service principal ID"]);

                centralhost.domain.PostOption("enc.ClientId", paprsa.EncryptS(results["Application (client) ID"]));
                centralhost.domain.PostOption("enc.ServicePrincipalId", paprsa.EncryptS(results["Service principal ID"]));
                centralhost.domain.PostOption("enc.ClientSecret", paprsa.EncryptS(results["Client secret"]));

                centralhost.domain.PostOption("enc.TenantId", paprsa.EncryptS(TenantID2));
                if (AzureGovernment)
                    centralhost.domain.PostOption("AzureGraphCloud", "usgov");
                // Uses the DomainGuid as it stands after the first pass, so a legacy DomainGuid
                // setting takes precedence over the signed-in tenant's GUID.
                centralhost.domain.PostCallURL("{azureprimary}&DomainGuid=" + Uri.EscapeDataString(centralhost.DomainGuid.ToString()));
                Console.WriteLine("agent updated to a secondary azure install.");
                Console.WriteLine("Done. Press any key to exit.");
                Console.ReadKey();
                return;
            }


        }


        public static string AskQuestion(string question, string def_answer)
        {
            return def_answer;
        }


        /// <summary>
        /// An empty reply gives the default answer; "y" or "yes" in any case gives "y"; anything
        /// else gives "n".
        /// </summary>
        public static string AskYNQuestion(string question, string def_answer)
        {
            Console.Write(question + "? (y/n) default(" + def_answer + ") :");
            string x = Console.ReadLine();
            if (string.IsNullOrEmpty(x))
                return def_answer;
            if (x.ToLower() == "y" || x.ToLower() == "yes")
                return "y";
            else
                return "n";

        }

        #region functions
        /// <summary>
        /// Runs an interactive "az login", then asks the CLI for a token for the Graph base and
        /// cuts the "accessToken" value out of the JSON text. Any failure prints a message and
        /// returns an empty string, which stops Main.
        /// </summary>
        private static async Task<string> GetAccessTokenFromAzureCLI()
        {
            try
            {
                await RunAzCmd("login");
                var tokenJson = await RunAzCmd("account get-access-token --resource " + AzureURLBase);
                // IndexOf returns -1 when the key is absent, so start becomes 15 and the check
                // below catches it; otherwise start points just past the opening quote of the
                // value.
                int start = tokenJson.IndexOf("\"accessToken\": \"") + 16;
                if (start < 16)
                    throw new Exception("The Azure CLI gave no access token.");
                int end = tokenJson.IndexOf('"', start);
                return tokenJson.Substring(start, end - start);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error acquiring token: " + ex.Message);
                return "";
            }
        }

        private static async Task<string> GetARMAccessTokenFromAzureCLI()
        {
            AzureCliCredential credential = new AzureCliCredential();
            TokenRequestContext requestContext = new TokenRequestContext([AzureARMURLBase + ".default"]);
            var token = await credential.GetTokenAsync(requestContext);
            return token.Token;
        }

        /// <summary>
        /// Runs one Azure CLI command with the given argument string and returns its standard
        /// output.
        /// </summary>
        private static async Task<string> RunAzCmd(string cmd)
        {
            // Locate Az CLI executable on the system
            var azPath = LocateAzExecutable();
#pragma warning restore CS0618

            // Directory to CMD
            var existingProcessWorkingDirectory = Path.GetDirectoryName(azPath);

            using Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = azPath,
                    Arguments = cmd,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = existingProcessWorkingDirectory
                }
            };

            // Output is read to the end before waiting for exit, so the child cannot block on a
            // full output pipe while this side waits.
            process.Start();
            string result = await process.StandardOutput.ReadToEndAsync();
            process.WaitForExit();

            return result;
        }
        /// <summary>
        /// Finds az.cmd with "where" on Windows or "which" elsewhere and caches the trimmed output
        /// in az. A failed lookup or empty output leaves az null, so the next call searches again.
        /// </summary>
        private static string LocateAzExecutable()
        {
            if (string.IsNullOrEmpty(az))
            {
                // Attempt to locate the path to az.cmd
                string whereCommand = Environment.OSVersion.Platform == PlatformID.Win32NT ? "where" : "which";
                string azPathResult;

                try
                {
                    using (Process process = Process.Start(new ProcessStartInfo
                    {
                        FileName = whereCommand,
                        Arguments = "az.cmd",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }))
                    {
                        azPathResult = process?.StandardOutput.ReadToEnd();
                    }
                }
                catch
                {
                    azPathResult = null;
                }

                // Trim and store the result
                az = string.IsNullOrWhiteSpace(azPathResult) ? null : azPathResult.Trim();
            }

            return az;
        }

        #endregion


    }


}
