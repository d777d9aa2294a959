/*
 * Stores and reads settings in the local machine registry hive under one fixed root key, with an
 * optional base category appended to it that every relative path below is built on.
 * RegistryLocation is static mutable state shared by all callers, so SetBaseCategory changes where
 * every later read, write, removal and listing goes. Values are strings, DWord integers, or times
 * saved as file-time strings, and categories are subkeys below the current location. Listing and
 * removal methods strip the hive prefix and open keys through Registry.LocalMachine, while plain
 * reads and writes pass the full path to the static Registry.GetValue and Registry.SetValue.
 */
namespace Telreria
{
    internal class LocalDataStore
    {
        #region "Main Client settings"
        /// <summary>
        /// Ends in a backslash, so appending a category name yields a child key path;
        /// RegistryLocation starts as the same path without that backslash.
        /// </summary>
        private const string TopRegistryLocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\TelreriaSoftware\TechIdentityManager\";
        private static string RegistryLocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\TelreriaSoftware\TechIdentityManager";
        /// <summary>
        /// Leaves RegistryLocation equal to the root including its trailing backslash, which
        /// GetBaseCategory still reports as an empty category.
        /// </summary>
        public static void ResetBaseCategory()
        {
            SetBaseCategory("");
        }
        /// <summary>
        /// No separator is added because the root already ends in a backslash; "Site1" gives the
        /// root followed by Site1, and a nested name such as "A\B" points two levels down.
        /// </summary>
        public static void SetBaseCategory(string name)
        {
            RegistryLocation = TopRegistryLocation + name;
        }

        /// <summary>
        /// Returns the part of RegistryLocation after the root: after SetBaseCategory("Site1") it
        /// returns "Site1", and for the initial value, which is one character shorter than the
        /// root, it returns an empty string.
        /// </summary>
        public static string GetBaseCategory()
        {
            if (TopRegistryLocation.Length<RegistryLocation.Length)
            {
                return RegistryLocation.Substring(TopRegistryLocation.Length);
            }
            return "";
        }
        /// <summary>
        /// Reads directly from the current location without walking up to parent keys; a missing
        /// key or value gives an empty string.
        /// </summary>
        public static string GetStringValue(string name)
        {
            return GetStringValue("", name);
        }

        /// <summary>
        /// Registry.SetValue creates the key if it does not exist yet, so writing needs no prior
        /// setup.
        /// </summary>
        public static void SetStringValue(string name, string value)
        {
            Microsoft.Win32.Registry.SetValue(RegistryLocation, name, value, Microsoft.Win32.RegistryValueKind.String);
        }

        public static int GetIntValue(string name)
        {
            // Returns -1 when the key or the value name is absent. The stored value must be a
            // DWord for the cast to succeed.
            return (int)(Microsoft.Win32.Registry.GetValue(RegistryLocation, name, -1) ?? -1);
        }

        /// <summary>
        /// Stored as a DWord so that GetIntValue can cast the value back to int.
        /// </summary>
        public static void SetIntValue(string name, int value)
        {
            Microsoft.Win32.Registry.SetValue(RegistryLocation, name, value, Microsoft.Win32.RegistryValueKind.DWord);
        }

        /// <summary>
        /// Deletes only the values held directly in the category key; the key itself and its
        /// subkeys remain. Each deletion goes through RemoveStringValue, so failures are ignored.
        /// </summary>
        public static void RemoveCategoryValues(string category)
        {
            foreach (string name in GetStringValueNames(category))
            {
                RemoveStringValue(category, name); 
            }
        }

        /// <summary>
        /// Returns an empty list when the category key does not exist instead of throwing.
        /// </summary>
        public static List<string> GetStringValueNames(string category)
        {
            List<string> names = new List<string>();
            // OpenSubKey on LocalMachine takes a path relative to the hive, so the hive prefix is
            // removed from the full path first.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + @"\" + category);
            if (key!=null)
            {
                names.AddRange(key.GetValueNames());
            }

            return names;
        }

        /// <summary>
        /// Each value is read again through GetStringValue, so non-string values come back as their
        /// ToString text and a value removed in between comes back as an empty string. An empty
        /// category lists the current location itself.
        /// </summary>
        public static List<Tuple<string,string>> GetStringNamesAndValues(string category)
        {
            List<Tuple<string, string>> list = new List<Tuple<string, string>>();
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != "" ? @"\" + category : ""));
            
            if (key != null)
            {
                var names = new List<string>();
                names.AddRange(key.GetValueNames());
                foreach (var name in names)
                {
                    var value = GetStringValue(category, name);
                    list.Add(new Tuple<string, string>(name, value));
                }
            }
            return list;
        }
        /// <summary>
        /// Lists the names of the direct subkeys of the category, or of the current location when
        /// no category is given; a missing key gives an empty list.
        /// </summary>
        public static List<string> GetCategories(string category = "")
        {
            List<string> names = new List<string>();
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != "" ? @"\" + category : ""));
            if (key != null)
            {
                names.AddRange(key.GetSubKeyNames());
            }

            return names;
        }

        /// <summary>
        /// With search_defaults set, a value missing at the category key is looked up in each
        /// parent key in turn, up to ten levels, but never above the root. Example with base
        /// category "A" and category "B\C": the lookup tries root+A\B\C, then root+A\B, root+A,
        /// then the bare root, and stops when the next parent is shorter than min_count.
        /// </summary>
        public static string GetStringValue(string category, string name, bool search_defaults = false)
        {
            // min_count is the length of the root path without its trailing backslash, the
            // shortest path the parent walk may still read.
            var min_count = LocalDataStore.TopRegistryLocation.Length;
            if (LocalDataStore.TopRegistryLocation.EndsWith(@"\"))
            {
                min_count--;
            }

            string registrylocation = RegistryLocation + (category != "" ? @"\" + category : "");
            var v = Microsoft.Win32.Registry.GetValue(registrylocation, name, null);
            var c = 0;
            while (c<10 && v==null && search_defaults)
            {
                registrylocation = registrylocation.Substring(0, registrylocation.LastIndexOf(@"\"));
                if (registrylocation.Length<min_count)
                {
                    break;
                }
                v = Microsoft.Win32.Registry.GetValue(registrylocation, name, null);
                c++;
            }

            // Both a missing key and a missing value name make Registry.GetValue return null here,
            // and either yields an empty string.
            if (v == null)
            {
                return "";
            }

            return v.ToString();
        }

        public static void SetStringValue(string category, string name, string value)
        {
            Microsoft.Win32.Registry.SetValue(RegistryLocation + @"\" + category, name, value, Microsoft.Win32.RegistryValueKind.String);
        }

        /// <summary>
        /// A missing key makes OpenSubKey return null so DeleteValue fails; that failure, like a
        /// missing value name or denied access, is caught and ignored.
        /// </summary>
        public static void RemoveStringValue(string category, string name)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + @"\" + category, true);
                key.DeleteValue(name);

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same as the category overload but acts on values stored directly at the current
        /// location.
        /// </summary>
        public static void RemoveStringValue(string name)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true);
                key.DeleteValue(name);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the named subkey of the current location together with all of its subkeys and
        /// values; a missing key or denied access is ignored.
        /// </summary>
        public static void RemoveCategory(string name)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true);
                key.DeleteSubKeyTree(name);
            }
            catch (Exception)
            {
            }
        }

        public static void RemoveDateTimeValue(string name)
        {
            RemoveStringValue(name);
        }

        /// <summary>
        /// Reads a value written by SetDateTimeValue; an empty or non-numeric string gives
        /// DateTime.MinValue. FromFileTime turns the stored UTC file time back into local time.
        /// </summary>
        public static DateTime GetDateTimeValue(string name)
        {
            var s_time = GetStringValue(name);
            long lvalue;
            if (s_time != null && s_time != "" && long.TryParse(s_time, out lvalue))
            {
                return DateTime.FromFileTime(lvalue);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Only numbers above 1000000000000000 are treated as file times, so a short number such as
        /// "42" or any non-number gives an empty string; the result uses the current culture's date
        /// format.
        /// </summary>
        public static string ConvertStringToDateTimeString(string value)
        {
            long lvalue;
            if (value != null && value != "" && long.TryParse(value, out lvalue) && lvalue>1000000000000000L)
            {
                return DateTime.FromFileTime(lvalue).ToString();
            }
            return "";
        }

        /// <summary>
        /// Stores the time as the decimal text of ToFileTime, which converts local time to a UTC
        /// file time; times before the file-time epoch throw ArgumentOutOfRangeException.
        /// </summary>
        public static void SetDateTimeValue(string name, DateTime value)
        {
            SetStringValue(name, value.ToFileTime().ToString());
        }

        /// <summary>
        /// Renames each subkey of the category whose name has leading or trailing whitespace by
        /// copying its whole tree to the trimmed name and then deleting the original, so " Site "
        /// becomes "Site". If the trimmed name already exists, the copied values are written into
        /// it, overwriting values of the same name. A missing category key is ignored.
        /// </summary>
        public static void FixSpacingInNames(string category)
        {
            string registryPath = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + @"\" + category;
            using (var sourceKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath, true))
            {
                if (sourceKey == null)
                {
                    return;
                }
                // GetSubKeyNames returns an array, so deleting subkeys inside the loop does not
                // disturb the iteration.
                foreach (var name in sourceKey.GetSubKeyNames())
                {
                    var trimmedName = name.Trim();
                    if (trimmedName != name)
                    {
                        LocalDataStore.CopyRegistryKey(registryPath+@"\"+name, registryPath + @"\" + trimmedName);
                        sourceKey.DeleteSubKeyTree(name);
                    }
                }
            }
        }


        /// <summary>
        /// Copies every value with its original kind, then recurses into each subkey, creating it
        /// under the destination. Destination values with other names are kept, and the recursion
        /// goes as deep as the source tree.
        /// </summary>
        public static void CopyRegistryKey(Microsoft.Win32.RegistryKey sourceKey, Microsoft.Win32.RegistryKey destinationKey)
        {
            // Copy values
            foreach (string valueName in sourceKey.GetValueNames())
            {
                object value = sourceKey.GetValue(valueName);
                var kind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, value, kind);
            }

            // Copy subkeys recursively
            foreach (string subKeyName in sourceKey.GetSubKeyNames())
            {
                using (var sourceSubKey = sourceKey.OpenSubKey(subKeyName))
                using (var destSubKey = destinationKey.CreateSubKey(subKeyName))
                {
                    CopyRegistryKey(sourceSubKey, destSubKey);
                }
            }
        }

        /// <summary>
        /// Paths are relative to the hive. The destination is opened or created before the source
        /// is checked, so a missing source throws after the destination key already exists.
        /// </summary>
        public static void CopyRegistryKey(string sourcePath, string destPath, Microsoft.Win32.RegistryHive hive = Microsoft.Win32.RegistryHive.LocalMachine)
        {
            using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Default))
            using (var sourceKey = baseKey.OpenSubKey(sourcePath, false))
            using (var destKey = baseKey.CreateSubKey(destPath))
            {
                if (sourceKey == null)
                    throw new InvalidOperationException("Source key does not exist.");

                if (destKey == null)
                    throw new InvalidOperationException("Failed to create destination key.");

                CopyRegistryKey(sourceKey, destKey);
            }
        }
        #endregion
    }

    /// <summary>
    /// Carries the three standard exception constructors and adds no data of its own.
    /// </summary>
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException() : base() { }
        public UnauthorizedException(string message) : base(message) { }
        public UnauthorizedException(string message, Exception inner) : base(message, inner) { }
    }
}
