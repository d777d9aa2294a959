/*
 * Lists the enabled Azure subscriptions through the ARM REST API and, in each, collects resource
 * groups whose names start with a given prefix and end in "rg". Each match is stored with a
 * function app name derived from the group name. FindResourceGroupsAsync drives the search, and
 * its two helpers make GET calls with the constructor's bearer token and base URL. Matches from
 * all subscriptions add up in ResourceGroups.
 */
using System.Text.Json;
using System.Net.Http.Headers;

namespace TechIDManager.EntraID.Installer
{
    public class ResourceGroupSearch
    {
        private string AzureToken = "";
        private string BaseURL = "https://management.azure.com/";
        /// <summary>
        /// One HttpClient is shared by every instance.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        /// <summary>
        /// Filled by SearchResourceGroupsAsync and never cleared here, so a second search adds to
        /// the earlier results.
        /// </summary>
        public List<Data> ResourceGroups = new List<Data>();

        public class Data
        {
            public string SubscriptionId = "";
            public string ResourceGroupName = "";
            public string FunctionAppName = "";
        }


        public ResourceGroupSearch(string AzureToken, string BaseURL)
        {
            this.AzureToken = AzureToken;
            this.BaseURL = BaseURL;
        }

        public async Task FindResourceGroupsAsync(string searchfor)
        {
            var subscriptions = await GetSubscriptionsAsync();
            // An HTTP failure while listing subscriptions is not caught here and goes to the
            // caller.
            if (subscriptions == null || subscriptions.Count == 0)
            {
                Console.WriteLine("No subscriptions found.");
                return;
            }

            Console.WriteLine($"Found {subscriptions.Count} subscriptions.");

            foreach (var subscription in subscriptions)
            {
                // Errors are caught per subscription, so one failing subscription does not end the
                // search.
                try
                {
                    Console.WriteLine($"Checking subscription: {subscription["displayName"]} ({subscription["subscriptionId"]})");
                    await SearchResourceGroupsAsync(subscription["subscriptionId"].ToString(), searchfor);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Problem checking subscription: {subscription["displayName"]} ({subscription["subscriptionId"]}:");
                    Console.WriteLine(ex.ToString());
                    Console.WriteLine("Moving on to check the next subscription");
                }
            }
        }

        private async Task<List<Dictionary<string, object>>> GetSubscriptionsAsync()
        {
            string url = BaseURL + "subscriptions?api-version=2021-04-01";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AzureToken);

            var response = await HttpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsStringAsync();
            var jsonResponse = JsonDocument.Parse(responseContent).RootElement;

            var value = jsonResponse.GetProperty("value");
            // Only subscriptions whose state is "Enabled" are kept, each as a dictionary of its
            // raw JSON values.
            return value.EnumerateArray()
                .Where(sub => sub.GetProperty("state").GetString() == "Enabled")
                .Select(sub => JsonSerializer.Deserialize<Dictionary<string, object>>(sub.GetRawText()))
                .ToList();
        }

        private async Task SearchResourceGroupsAsync(string subscriptionId, string searchfor)
        {
            string url = $"{BaseURL}subscriptions/{subscriptionId}/resourcegroups?api-version=2021-04-01";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AzureToken);

            var response = await HttpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsStringAsync();
            var jsonResponse = JsonDocument.Parse(responseContent).RootElement;

            var value = jsonResponse.GetProperty("value");
            // The prefix match ignores case.
            var groupsStartingWithSearchfor = value.EnumerateArray()
                .Where(rg => (rg.GetProperty("name").GetString() ?? "").StartsWith(searchfor, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (groupsStartingWithSearchfor.Any())
            {
                Console.WriteLine($"Found {groupsStartingWithSearchfor.Count} resource group(s) starting with '{searchfor}':");

                foreach (var rg in groupsStartingWithSearchfor)
                {
                    var rgName = rg.GetProperty("name").GetString() ?? "";
                    // EndsWith here is case-sensitive, so groups counted above but not ending in
                    // lowercase "rg" are skipped. For example, "techidmgr01rg" maps to the
                    // function app "techidmgr01fa".
                    if (rgName.EndsWith("rg"))
                    {
                        var functionAppName = rgName.Substring(0, rgName.Length - 2) + "fa";
                        Console.WriteLine("  - " + rgName);

                        ResourceGroups.Add(new Data { SubscriptionId = subscriptionId, ResourceGroupName = rgName, FunctionAppName = functionAppName });
                    }
                }
            }
            else
            {
                Console.WriteLine("No matching resource groups found.");
            }
        }
    }
}
