/*
 * Runs an interactive console setup that registers an Entra ID tenant as a linked installation
 * with the central host. Main saves a validated ClientGuid, fetches the primary public key, and
 * picks commercial or government Graph and ARM endpoints. It then gets tokens through the Azure
 * CLI, which RunAzCmd starts from the path LocateAzExecutable finds and caches in az. After that
 * it either converts a resource group found by ResourceGroupSearch (ConvertToSecondary) or
 * registers a new domain (InstallSecondary). Both paths create an app registration and post its
 * credentials, passed through paprsa.EncryptS, via PostOption. The static token and URL fields are
 * set in Main and read later, so Main must fill them first.
 */
using System.Diagnostics;
using System.Text;
using Azure.Identity;
using Microsoft.Graph;
using System.Text.Json;
using System.Net.Http.Headers;
using Telreria;
using Telreria.Shared.REST;
using TechIDManager.EntraID.Shared;
using static Telreria.Consts;
using Microsoft.Win32;
using System.IO.Compression;

namespace TechIDManager.EntraID.Installer
{
    public class Program
    {

        /// <summary>
        /// Folder holding the saved ClientGuid. Main creates it before saving the ClientGuid.
        /// </summary>
        public static string RSPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\MeldaBex\\TechIDManager.EntraID";

        /// <summary>
        /// Bearer token for Azure Resource Manager, set in Main by GetARMAccessTokenFromAzureCLI
        /// and used by ConvertToSecondary and, through its constructor, by ResourceGroupSearch.
        /// </summary>
        static private string AzureARMToken = "";
        /// <summary>
        /// Graph bearer token from GetAccessTokenFromAzureCLI; the Graph clients' authentication
        /// delegates read this field on every request, so it must be set before any Graph call.
        /// </summary>
        static private string AzureToken = "";
        /// <summary>
        /// Graph root, ending in a slash: "v1.0/" is appended for the Graph clients and the bare
        /// value is the --resource of the CLI token request; Main replaces it for government
        /// tenants or from TECHIDMANAGER_GRAPH.
        /// </summary>
        static private string AzureURLBase = "https://graph.microsoft.com/";
        /// <summary>
        /// ARM root; request URLs and the ".default" token scope are built by appending to it, so
        /// it must end with a slash.
        /// </summary>
        static private string AzureARMURLBase = "https://management.azure.com/";
        /// <summary>
        /// Set by Main for a GCC/GCC-High tenant; both install paths then post the option
        /// AzureGraphCloud = "usgov".
        /// </summary>
        static private bool AzureGovernment = false;
        /// <summary>
        /// Holds the value read from ClientGuid.txt as the prompt default, then the validated
        /// answer; InstallSecondary also posts it as an option.
        /// </summary>
        static private string ClientGuid = "";
        /// <summary>
        /// Cached az path from LocateAzExecutable; while it is null or empty the lookup runs again
        /// on the next call.
        /// </summary>
        public static string az;

        public static async Task Main(string[] args)
        {
            try
            {

                // A lone "version" argument, in any case, prints the version and exits before any
                // file or prompt is touched.
                if (args.Length == 1 && (args[0].ToLower() == "version"))
                {
                    Console.WriteLine(Consts.Version);
                    Environment.Exit(0);
                }

                Console.WriteLine("Running TechIDManager.EntraID.installer version " + Consts.Version);

                // An empty lambda, so REST client log lines are discarded.
                RESTClient.LoggingFunction = (string s, BasicLogger.LogLevels l) =>
                {
                };

                // TECHIDMANAGER_CENTRALHOST, _GRAPH and _ARM point the installer at other hosts
                // (the stand-ins of stubs/); unset, the real addresses stay.
                CentralHostAddress = Environment.GetEnvironmentVariable("TECHIDMANAGER_CENTRALHOST") ?? CentralHostAddress;

                string clientguidfile = Path.Combine(RSPath, "ClientGuid.txt");
                if (File.Exists(clientguidfile))
                {
                    ClientGuid = File.ReadAllText(clientguidfile).Trim();
                }

                // An empty reply keeps the saved value; if nothing was saved either, the check
                // below stops the run.
                Console.Write("Enter your ClientGuid (default: " + ClientGuid + "):");
                string? new_ClientGuid = Console.ReadLine();
                if (string.IsNullOrEmpty(new_ClientGuid))
                {
                    new_ClientGuid = ClientGuid;
                }


                if (string.IsNullOrEmpty(new_ClientGuid)) { Console.WriteLine("ClientGuid required"); return; }
                // The file is written only after this parse succeeds, so an invalid entry never
                // replaces a saved ClientGuid.
                if (!Guid.TryParse(new_ClientGuid, out _)) { Console.WriteLine("Invalid ClientGuid"); return; }
                ClientGuid = new_ClientGuid;
                // CreateDirectory does nothing when the folder already exists, and it has to run
                // before the first write to a new profile.
                System.IO.Directory.CreateDirectory(RSPath);
                File.WriteAllText(clientguidfile, ClientGuid);


                CentralHost centralhost = new CentralHost(ClientGuid);
                string PrimaryPublicKey = centralhost.domain.GetAzurePrimaryPublicKey();
                // An empty key means no base agent exists; the run stops here before anything in
                // Azure is touched.
                if (string.IsNullOrEmpty(PrimaryPublicKey))
                {
                    Console.WriteLine("No Azure Base Agent installed. Install that first.");
                    return;
                }
                // paprsa carries only the primary public key and does the EncryptS of every "enc."
                // option posted later.
                RSA paprsa = new();
                paprsa.PublicKey = PrimaryPublicKey;

                // The Azure CLI is switched to the same cloud as the URLs, so the tokens fetched
                // below match the endpoints.
                if ("y" == AskYNQuestion("Is this a GCC or GCC-High Azure tenant?", "n"))
                {
                    AzureGovernment = true;
                    AzureURLBase = "https://graph.microsoft.us/";
                    AzureARMURLBase = "https://management.usgovcloudapi.net/";
                    await RunAzCmd("cloud set --name AzureUSGovernment");

                    Console.WriteLine("Using GCC/GCC-High Azure");
                }
                else
                {
                    await RunAzCmd("cloud set --name AzureCloud");
                    Console.WriteLine("Using Commercial Azure");
                }
                // These overrides apply after the cloud choice and win over both sets of defaults,
                // while the CLI cloud stays as chosen.
                AzureURLBase = Environment.GetEnvironmentVariable("TECHIDMANAGER_GRAPH") ?? AzureURLBase;
                AzureARMURLBase = Environment.GetEnvironmentVariable("TECHIDMANAGER_ARM") ?? AzureARMURLBase;




                if ("y" == AskYNQuestion("Do you want to logout of all Azure Tenants?", "y"))
                {
                    await LogoutOfAzureCLI();
                }

                // An empty Graph token (a failed login or parse) ends Main at once; the ARM call
                // below has no such check and a failure there throws into the catch.
                AzureToken = await GetAccessTokenFromAzureCLI();
                if (string.IsNullOrEmpty(AzureToken)) { return; }
                AzureARMToken = await GetARMAccessTokenFromAzureCLI();

                // Candidates are resource groups whose name starts with "techidmgr" and ends in
                // "rg".
                if ("y" == AskYNQuestion("Do you want to check for existing installations to convert?", "y"))
                {
                    ResourceGroupSearch rsg = new(AzureARMToken, AzureARMURLBase);
                    await rsg.FindResourceGroupsAsync("techidmgr");
                    foreach (var x in rsg.ResourceGroups)
                    {
                        Console.WriteLine("There appears to be an existing legacy TechIDManager installation named (" + x.ResourceGroupName + ") or a Base install.");
                        // The first group the user confirms is converted and Main returns;
                        // declined groups fall through to the next one.
                        if ("y" == AskYNQuestion("Is it a legacy installation you want to convert it to a linked installation or a Base installation you want to also be a linked installation", "y"))
                        {
                            await ConvertToSecondary(paprsa, centralhost, x);
                            return; //if they said yes to even one, try not to offer to make another install
                        }
                    }
                    // Any group left at this point was declined, and a second install beside it is
                    // refused.
                    if (rsg.ResourceGroups.Count > 0)
                    {
                        Console.WriteLine("Can't install another instance of TechIDManager.EntraID.");
                        Console.WriteLine("Done. Press any key to exit.");
                        Console.ReadKey();
                        return;
                    }
                }

                //Install a new linked instance of the agent
                if ("y" == AskYNQuestion("Do you want to install a new TechIDManager.EntraID linked installation", "y"))
                {
                    await InstallSecondary(paprsa, centralhost);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception lands here, including HTTP failures from EnsureSuccessStatusCode
                // in either install path, and the window waits for a key.
                Console.WriteLine($"Something went wrong. {ex}");
                Console.WriteLine("Press any key to exit");
                Console.ReadKey();
                return;
            }




            // Reached when the user declines the search or finds no groups, and then declines the
            // new install.
            Console.WriteLine("Done. Press any key to exit.");
            Console.ReadKey();
        }



        /// <summary>
        /// Reads the existing function app's settings through ARM and reposts them as central host
        /// options, then creates a new app registration and posts its encrypted credentials. It
        /// needs AzureToken, AzureARMToken and both URL bases set by Main.
        /// </summary>
        public static async Task ConvertToSecondary(RSA paprsa, CentralHost centralhost, ResourceGroupSearch.Data ResourceGroup)
        {
            // In case this is actually a Base Installed version, UPDATE it with a configured settings.
            RSA domainrsa = new();
            // This generated key is replaced below by either the stored private key or a newly
            // generated one.
            domainrsa.CreateKey(2048);

            GraphServiceClient graphClient_update = new GraphServiceClient(new DelegateAuthenticationProvider(requestMessage =>
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("bearer", AzureToken);
                return Task.CompletedTask;
            }));
            // BaseUrl is set after construction, so requests go to the chosen cloud's v1.0
            // endpoint.
            graphClient_update.BaseUrl = AzureURLBase + "v1.0/";

            Console.WriteLine("Reading existing setup...");


            var organization_update = await graphClient_update.Organization.Request().GetAsync();
            // The first organization's Id is the default DomainGuid; a TechIDManager.DomainGuid
            // app setting overrides it in the loop below.
            string TenantID_update = organization_update.CurrentPage[0].Id.ToString();
            centralhost.DomainGuid = Guid.Parse(TenantID_update);

            string subscriptionId = ResourceGroup.SubscriptionId;
            string resourceGroupName = ResourceGroup.ResourceGroupName;
            string functionAppName = ResourceGroup.FunctionAppName;

            // construct the request URL
            string requestUrl = $"{AzureARMURLBase}subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Web/sites/{functionAppName}/config/appsettings/list?api-version=2022-03-01";

            // create the HTTP request
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUrl)
            {
                Headers =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", AzureARMToken)
            }
            };
            using (HttpClient httpClient = new HttpClient())
            {
                // The appsettings list call is a POST that returns values under "properties"; a
                // non-success status throws to Main's catch.
                HttpResponseMessage response = await httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();

                // parse the response
                string responseContent = await response.Content.ReadAsStringAsync();
                JsonElement root = JsonDocument.Parse(responseContent).RootElement;
                var properties = root.GetProperty("properties");

                // Matching lowercases the key, and Substring later drops this many characters, so
                // posted option names keep their original case, e.g. "TechIDManager.HourToRun"
                // posts as "HourToRun".
                string prefix = "techidmanager.";
                Console.WriteLine("Function App Settings:");

                bool foundsecret = false;

                // The first pass only picks up the stored private key and DomainGuid, so both are
                // on centralhost before the second pass posts any option.
                foreach (JsonProperty property in properties.EnumerateObject())
                {
                    string key = property.Name;
                    string value = property.Value.GetString() ?? "";

                    if (key.ToLower().StartsWith(prefix))
                    {
                        Console.WriteLine("found " + key + " = " + (key.Contains("PrivateKey") ? "<hidden>" : value));
                        if (string.Compare(key, "TechIDManager.DomainPrivateKey", true) == 0)
                        {
                            Console.WriteLine("DomainPrivateKey found. Using it.");
                            // The stored value is Base64 of the UTF-8 key text; it is decoded here
                            // for centralhost, while the second pass reposts the still-encoded
                            // string.
                            byte[] bytes = Convert.FromBase64String(value);
                            string decodedKey = Encoding.UTF8.GetString(bytes);
                            domainrsa.PrivateKey = decodedKey;
                            centralhost.DomainPrivateKey = decodedKey;
                            foundsecret = true;
                        }
                        if (string.Compare(key, "TechIDManager.DomainGuid", true) == 0)
                        {
                            centralhost.DomainGuid = Guid.Parse(value);
                        }
                    }

                }



                // With no stored key, a new one is made and posted Base64-encoded and then
                // encrypted, the same format InstallSecondary posts.
                if (!foundsecret)
                {
                    Console.WriteLine("No DomainPrivateKey found. Generating one.");
                    RSA generatedrsa = new();
                    generatedrsa.CreateKey(2048);
                    domainrsa.PrivateKey = generatedrsa.PrivateKey;
                    centralhost.DomainPrivateKey = generatedrsa.PrivateKey;
                    Console.WriteLine("Posting : TechIDManager.DomainPrivateKey = <hidden>");
                    PostOption(centralhost, "enc.DomainPrivateKey", paprsa.EncryptS(Convert.ToBase64String(Encoding.UTF8.GetBytes(generatedrsa.PrivateKey))));
                    Console.WriteLine("DomainPrivateKey generated.");
                }

                // The second pass reposts the private key encrypted, skips DomainGuid, CallURL and
                // ClientGuid, and posts every other prefixed setting in plain text.
                foreach (JsonProperty property in properties.EnumerateObject())
                {
                    string key = property.Name;
                    string value = property.Value.GetString() ?? "";
                    if (key.ToLower().StartsWith(prefix))
                    {
                        if (string.Compare(key, "TechIDManager.DomainPrivateKey", true) == 0)
                        {
                            Console.WriteLine("Posting : " + key + " = <hidden>");
                            PostOption(centralhost, "enc.DomainPrivateKey", paprsa.EncryptS(value));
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
                            Console.WriteLine("Posting : " + key + " = " + value);
                            PostOption(centralhost, key.Substring(prefix.Length), value);
                        }
                    }
                }
            }

            // The returned dictionary is read by the keys "Service principal ID", "Application
            // (client) ID", "Client secret" and "EndDateTime".
            var results_update = await AzureAppRegistration.CreateAzureApplicationAsync(graphClient_update, "TechIDManager.EntraID.Secondary");
            await AzureAppRegistration.AssignGlobalAdministratorRoleAsync(graphClient_update, results_update["Service principal ID"]);

            PostOption(centralhost, "enc.ClientId", paprsa.EncryptS(results_update["Application (client) ID"]));
            PostOption(centralhost, "enc.ServicePrincipalId", paprsa.EncryptS(results_update["Service principal ID"]));
            PostOption(centralhost, "enc.ClientSecret", paprsa.EncryptS(results_update["Client secret"]));
            PostOption(centralhost, "enc.TenantId", paprsa.EncryptS(TenantID_update));
            // Only this path posts the secret's end date.
            PostOption(centralhost, "enc.ClientSecretEndDateTime", paprsa.EncryptS(results_update["EndDateTime"]));


            if (AzureGovernment)
            {
                PostOption(centralhost, "AzureGraphCloud", "usgov");
            }
            // The escaped DomainGuid may come from the app setting rather than the tenant Id.
            centralhost.domain.PostCallURL("{azureprimary}&DomainGuid=" + Uri.EscapeDataString(centralhost.DomainGuid.ToString()));

            Console.WriteLine("agent updated to a linked azure install.");

            Console.WriteLine("Done. Press any key to exit.");
            Console.ReadKey();
        }

        /// <summary>
        /// A zero return from domain.PostOption is only reported; the install goes on and posts the
        /// remaining options.
        /// </summary>
        public static void PostOption(CentralHost centralhost, string name, string value)
        {
            if (centralhost.domain.PostOption(name, value) == 0) { Console.WriteLine("ERROR: Failure to update Option (" + name + ")"); }
        }

        /// <summary>
        /// Registers the tenant as a new domain on the central host with a fresh key pair, taking
        /// over the registration when its DomainGuid is already in use. It then creates the app
        /// registration and posts credentials, fixed settings and answers to prompts.
        /// </summary>
        public static async Task InstallSecondary(RSA paprsa, CentralHost centralhost)
        {
            RSA domainrsa = new();
            domainrsa.CreateKey(2048);

            var graphClient = new GraphServiceClient(AzureURLBase + "v1.0/", new DelegateAuthenticationProvider(requestMessage =>
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("bearer", AzureToken);
                return Task.CompletedTask;
            }));
            var domains = await graphClient.Domains.Request().GetAsync();
            Console.WriteLine("Possible domains:");

            string DomainName = "";
            string? newDomainName = "";

            // The default is the shortest Id containing ".onmicrosoft."; on equal lengths the
            // first stays. For example, "a.onmicrosoft.com" (17 characters) beats
            // "abc.onmicrosoft.com" (19). With none, the default is empty.
            foreach (var d in domains)
            {
                Console.WriteLine(d.Id);
                if (d.Id.Contains(".onmicrosoft."))
                {
                    if (d.Id.Length < DomainName.Length || DomainName == "")
                    {
                        DomainName = d.Id;
                    }
                }
            }
            Console.Write("Which domain do you want to use? (default: " + DomainName + ")");
            newDomainName = Console.ReadLine();
            if (string.IsNullOrEmpty(newDomainName))
            {
                newDomainName = DomainName;
            }
            // The reply is matched case-insensitively and DomainName takes Graph's casing; an
            // empty reply with an empty default matches nothing and stops.
            bool foundit = false;
            foreach (var d in domains)
            {
                if (newDomainName?.ToLower() == d.Id.ToLower())
                {
                    DomainName = d.Id; //original case
                    foundit = true;
                    break;
                }
            }

            if (!foundit)
            {
                Console.WriteLine("Error: Not a valid domain");
                return;
            }

            var organization = await graphClient.Organization.Request().GetAsync();
            string TenantID = organization.CurrentPage[0].Id.ToString();
            string TenantDisplayName = organization.CurrentPage[0].DisplayName.ToString();

            centralhost.DomainGuid = Guid.Parse(TenantID);
            // The new private key is on centralhost before PostNew registers the domain.
            centralhost.DomainPrivateKey = domainrsa.PrivateKey;

            var result = centralhost.domain.PostNew();
            // An existing DomainGuid is taken over. Any other PostNew failure stops the install.
            if (!result.Success && result.Message.Contains("DomainGuid already in use"))
            {
                Console.WriteLine("DomainGuid (" + TenantID + ") already in use. Attempting to take over...");
                // PostInfo returning 0 means the existing record did not accept the new public
                // key.
                if (centralhost.domain.PostInfo(DomainName, TenantDisplayName, domainrsa.PublicKey) == 0)
                {
                    Console.WriteLine("Take over failed. \"Clear the public key\" for the existing agent from the Management Console and try again....or Contact support@helpdesk.example");
                    return;
                }
                Console.WriteLine("Take over worked.");
            }
            else if (!result.Success)
            {
                Console.WriteLine("Error: The domain could not be registered. " + result.Message);
                return;
            }

            var results = await AzureAppRegistration.CreateAzureApplicationAsync(graphClient, "TechIDManager.EntraID.Secondary");
            await AzureAppRegistration.AssignGlobalAdministratorRoleAsync(graphClient, results["Service principal ID"]);

            // Sent again for both new and taken-over registrations; its result is not checked
            // here.
            centralhost.domain.PostInfo(DomainName ?? "", TenantDisplayName, domainrsa.PublicKey);

            PostOption(centralhost, "DomainName", DomainName);
            PostOption(centralhost, "enc.ClientId", paprsa.EncryptS(results["Application (client) ID"]));
            PostOption(centralhost, "enc.ServicePrincipalId", paprsa.EncryptS(results["Service principal ID"]));
            PostOption(centralhost, "enc.ClientSecret", paprsa.EncryptS(results["Client secret"]));
            // The private key is posted as Base64 of its UTF-8 text, then encrypted.
            string PrivEncoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(domainrsa.PrivateKey));
            PostOption(centralhost, "enc.DomainPrivateKey", paprsa.EncryptS(PrivEncoded));
            PostOption(centralhost, "enc.TenantId", paprsa.EncryptS(TenantID));
            PostOption(centralhost, "ClientGuid", ClientGuid);
            PostOption(centralhost, "CentralHostAddress", centralhost.BaseAddress?.ToString() ?? "");
            PostOption(centralhost, "DomainGuid", TenantID);
            PostOption(centralhost, "AccountType", Telreria.Consts.AccountType.AzureAD);
            if (AzureGovernment)
            {
                PostOption(centralhost, "AzureGraphCloud", "usgov");
            }

            // Posted as "1" or "0".
            PostOption(centralhost, "JustInTime", AskYNQuestion("Should these accounts be JustInTime? (y/n)", "n") == "y" ? "1" : "0");
            PostOption(centralhost, "FriendlyName", AskQuestion("What is the FriendlyName?", ""));
            PostOption(centralhost, "RmmName", AskQuestion("What is the RmmName?", ""));
            PostOption(centralhost, "UserName", AskQuestion("What is the UserName format?", "{user}.{company}"));
            PostOption(centralhost, "DisplayName", AskQuestion("What is the DisplayName?", ""));
            PostOption(centralhost, "AccountDescription", AskQuestion("What is the AccountDescription?", ""));


            if ("y" == AskYNQuestion("Is this a hybrid domain?", "n"))
            {
                PostOption(centralhost, "Hybrid", "Yes");
                PostOption(centralhost, "HybridDomainGuid", AskQuestion("What is the HybridDomainGuid?", ""));
            }
            else
            {
                PostOption(centralhost, "Hybrid", "No");
            }

            // Posted as typed, with no range check on the hour.
            PostOption(centralhost, "HourToRun", AskQuestion("What is the HourToRun?", "5"));


            PostOption(centralhost, "LogLevel", "1");
            // The call URL is posted last, after every option.
            centralhost.domain.PostCallURL("{azureprimary}&DomainGuid=" + Uri.EscapeDataString(TenantID));


            Console.WriteLine("Done. Press any key to exit. Agent options can be set from the Management Console.");
            Console.ReadKey();

        }

        /// <summary>
        /// The reply is trimmed, and an empty or whitespace-only reply returns def_answer as given.
        /// </summary>
        public static string AskQuestion(string question, string def_answer)
        {
            Console.Write(question + " (default : " + def_answer + ") ");
            string? answer = Console.ReadLine();
            if (string.IsNullOrEmpty(answer?.Trim()))
            {
                return def_answer;
            }
            else
            {
                return answer.Trim();
            }
        }

        /// <summary>
        /// Returns "y" or "n" for yes/no answers in any case, and def_answer unchanged for an empty
        /// reply or end of input. A whitespace-only reply counts as a bad try, and the tenth bad
        /// try exits the process.
        /// </summary>
        public static string AskYNQuestion(string question, string def_answer)
        {
            int count = 0;
            while (count < 10)
            {
                count++;
                Console.Write(question + "? (y/n) default(" + def_answer + ") :");
                string? reply = Console.ReadLine();
                if (string.IsNullOrEmpty(reply))
                {
                    return def_answer;
                }
                if (reply.ToLower() == "y" || reply.ToLower() == "yes") { return "y"; }
                if (reply.ToLower() == "n" || reply.ToLower() == "no") { return "n"; }
                Console.WriteLine("You didn't answer \"yes\" or \"no\". Please try again.");
            }
            Console.WriteLine("Too many bad tries to answer a simple question. Done.");
            Environment.Exit(0);
            return "";
        }



        private static async Task<string> GetAccessTokenFromAzureCLI()
        {
            try
            {
                // The --allow-no-subscriptions flag lets an account with no subscriptions log in.
                await RunAzCmd("login --allow-no-subscriptions"); // Ensure the user is logged in
                string result = await RunAzCmd("account get-access-token --resource " + AzureURLBase);

                // Reads the token from the CLI's JSON text by plain string search. A reply without
                // "accessToken" throws, and a throw is caught and returns an empty token, on which
                // Main stops.
                int tokenStart = result.IndexOf("\"accessToken\": \"") + 16;
                // IndexOf gives -1 when the key is absent, and -1 + 16 = 15 is below 16.
                if (tokenStart < 16) { throw new Exception("The Azure CLI gave no access token."); }
                int tokenEnd = result.IndexOf("\"", tokenStart);

                string accessToken = result.Substring(tokenStart, tokenEnd - tokenStart);

                return accessToken;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error acquiring token: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// AzureCliCredential relies on the CLI login made earlier, and the scope is the ARM root
        /// plus ".default".
        /// </summary>
        private static async Task<string> GetARMAccessTokenFromAzureCLI()
        {
            var credential = new AzureCliCredential();
            var tokenRequestContext = new Azure.Core.TokenRequestContext(new[] { AzureARMURLBase + ".default" });
            var token = await credential.GetTokenAsync(tokenRequestContext);
            return token.Token;
        }



        /// <summary>
        /// Shape of the user object in "az account list" JSON.
        /// </summary>
        public class User
        {
            public string name { get; set; } = "";
            public string type { get; set; } = "";
        }



        /// <summary>
        /// One entry of "az account list"; only id and the names are read.
        /// </summary>
        public class Subscription
        {
            public string id { get; set; } = "";
            public User user { get; set; } = new User();
            public string name { get; set; } = "";
        }


        /// <summary>
        /// Switches the active subscription to each account in turn and logs that account out.
        /// Entries whose id is not a Guid are skipped.
        /// </summary>
        private static async Task<bool> LogoutOfAzureCLI()
        {
            var x = JSON.Deserialize<List<Subscription>>(await RunAzCmd("account list"));

            if (x != null)
            {
                foreach (var y in x)
                {
                    Console.WriteLine("Logging out of " + y.name + " as " + y.user.name);
                    if (!Guid.TryParse(y.id, out Guid subscriptionGuid)) { continue; }
                    // The subscription is made active first, because logout acts on the active
                    // account.
                    await RunAzCmd("account set --subscription " + subscriptionGuid.ToString());
                    await RunAzCmd("logout");
                }

            }
            return true;
        }



        /// <summary>
        /// Returns standard output only; standard error is not redirected and the exit code is not
        /// checked.
        /// </summary>
        private static async Task<string> RunAzCmd(string cmd)
        {
            string azPath = LocateAzExecutable();

            var startInfo = new ProcessStartInfo
            {
                FileName = azPath,
                Arguments = cmd,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(azPath)
            };

            using var process = new Process { StartInfo = startInfo };
            process.Start();
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child.
            string output = await process.StandardOutput.ReadToEndAsync();
            process.WaitForExit();

            return output;
        }

        /// <summary>
        /// Finds az.cmd with "where" on Windows or "which" elsewhere. The first listed path is kept
        /// unless it contains "x86", in which case the next one replaces it. So "C:\Program Files
        /// (x86)\...\az.cmd" followed by "C:\Program Files\...\az.cmd" picks the second.
        /// </summary>
        private static string LocateAzExecutable()
        {
            if (string.IsNullOrEmpty(az))
            {
                var locator = Environment.OSVersion.Platform == PlatformID.Win32NT ? "where" : "which";

                string? output = null;
                // This local shadows the static field inside this block only. The final return
                // reads the cached static field.
                string? az = null;

                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = locator,
                        Arguments = "az.cmd",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var process = Process.Start(psi))
                    {
                        output = process?.StandardOutput.ReadToEnd();
                    }

                    if (string.IsNullOrWhiteSpace(output))
                    {
                        // With no output nothing is cached, and the next call looks again.
                        return null;
                    }

                    var paths = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    az = null;
                    foreach (var p in paths)
                    {
                        if (!string.IsNullOrEmpty(p))
                        {
                            if (string.IsNullOrEmpty(az) || az.Contains("x86"))
                            {
                                az = p;
                            }
                        }
                    }
                }
                catch
                {
                    // A failed lookup leaves nothing cached, so the next call tries again.
                    az = null;
                }

                // The trimmed path is cached for later calls.
                Program.az = string.IsNullOrWhiteSpace(az) ? null : az.Trim();
            }
            return az;

        }
    }
}
