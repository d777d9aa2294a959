/*
 * Each test seeds a StandIn server with clients, subscriptions and directory roles, then drives
 * the installer or one of its library classes against it with scripted answers. The outcome is
 * read back from the server's /state JSON rather than from the installer. Values the installer
 * encrypts are opened again with the shared Primary key, whose public half is seeded as every
 * client's Azure primary agent key. Runs that pass the same home directory share the installer's
 * saved answers, so a later run can leave the ClientGuid empty and get the earlier one as its
 * default.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Telreria;
using TechIDManager.EntraID.Installer;
using TechIDManager.EntraID.Shared;

namespace Security.Tests;

public class InstallerTests
{
    /// <summary>
    /// Registered in the seed of most tests; OtherClientGuid is unknown to the server in one test
    /// and a second client in another.
    /// </summary>
    const string ClientGuid = "7A3E5F20-1B4C-4D8E-9F6A-0C2B7E4D1A93";
    const string OtherClientGuid = "2B9D0C14-6E3F-4A71-8D25-F4C0E9B7A368";
    /// <summary>
    /// Created once and shared by all tests; seeding its public key lets a test decrypt options
    /// that the installer encrypted for the primary agent.
    /// </summary>
    static readonly Telreria.RSA Primary = NewKey();

    /// <summary>
    /// CreateKey only sets KeySize, so the 2048-bit pair is generated when a key is first exported
    /// or used.
    /// </summary>
    static Telreria.RSA NewKey()
    {
        var rsa = new Telreria.RSA();
        rsa.CreateKey(2048);
        return rsa;
    }

    /// <summary>
    /// The lowercase property names match the web JSON naming the StandIn server reads its seed
    /// with; domains default to none.
    /// </summary>
    static Dictionary<string, object> Client(object? domains = null) => new()
    {
        ["azurePrimaryPublicKey"] = Primary.PublicKey,
        ["domains"] = domains ?? new Dictionary<string, object>(),
    };

    /// <summary>
    /// The display name takes the first four characters of the id, so "9b2f4c61-..." is named "Sub
    /// 9b2f".
    /// </summary>
    static object Subscription(string id, string state, params object[] resourceGroups) => new { id, name = "Sub " + id[..4], state, resourceGroups };

    /// <summary>
    /// Every option value is read as a string, matching the server's string-to-string options map.
    /// </summary>
    static Dictionary<string, string> Options(JsonElement domain) =>
        domain.GetProperty("options").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!);

    [Fact]
    public void VersionArgumentPrintsTheVersionOnly()
    {
        // The trimmed output must equal Consts.Version exactly, so any other printed line fails
        // the test.
        var psi = new ProcessStartInfo("dotnet", [StandIn.InstallerDll, "version"]) { RedirectStandardOutput = true };
        using var installer = Process.Start(psi)!;
        Assert.Equal(Consts.Version, installer.StandardOutput.ReadToEnd().Trim());
    }

    [Fact]
    public void NewLinkedInstallRegistersTheDomainAndPostsEncryptedCredentials()
    {
        // "networkrg" does not carry the searched prefix and the second subscription has no
        // groups, so the search finds nothing and a new install follows.
        using var standIn = new StandIn(StandIn.Seed(new Dictionary<string, object> { [ClientGuid] = Client() },
            new[] { Subscription("9b2f4c61-8e0a-4d3b-a7c5-1f6e2d8a4b90", "Enabled", new { name = "networkrg" }),
                    Subscription("c4e81a27-5b9d-4f06-8c3a-7d2e9f1b6a45", "Enabled") }));

        // ClientGuid, GCC n, logout y, check y (none found), install y, default domain, JustInTime y,
        // FriendlyName, RmmName, default UserName, DisplayName, AccountDescription, hybrid y, its guid, HourToRun.
        string output = standIn.Run(StandIn.NewHome(), ClientGuid, "n", "y", "y", "y", "", "y",
            "Friendly", "Rmm", "", "Shown", "Described", "y", "hybrid-guid", "7");

        Assert.Contains("No matching resource groups found.", output);
        Assert.Contains("Which domain do you want to use? (default: examplecorp.onmicrosoft.com)", output);
        var state = standIn.State();
        // The installer's az calls show only in state: the "n" to GCC leaves the commercial cloud
        // set, and the current subscription ends on the second one.
        Assert.Equal("AzureCloud", state.GetProperty("cloud").GetString());
        Assert.Equal("c4e81a27-5b9d-4f06-8c3a-7d2e9f1b6a45", state.GetProperty("currentSubscription").GetString());

        var tenant = state.GetProperty("tenant");
        var application = tenant.GetProperty("applications").EnumerateArray().Single();
        var servicePrincipal = tenant.GetProperty("servicePrincipals").EnumerateArray().Single();
        var role = tenant.GetProperty("directoryRoles").EnumerateArray().Single();
        // The seed has no active roles, so the single role here was activated from the Global
        // Administrator template, with the new service principal as its only member.
        Assert.Equal(AzureAppRegistration.GlobalAdministratorRoleTemplateId, role.GetProperty("roleTemplateId").GetString());
        Assert.Equal(servicePrincipal.GetProperty("id").GetString(), role.GetProperty("members")[0].GetString());

        // The domain is registered under the tenant id as its DomainGuid.
        var domain = standIn.Domain(ClientGuid, StandIn.TenantId);
        Assert.Equal("examplecorp.onmicrosoft.com", domain.GetProperty("name").GetString());
        Assert.Equal("Example Corporation", domain.GetProperty("displayName").GetString());
        // The call URL keeps the {azureprimary} placeholder with the DomainGuid appended, instead
        // of a resolved address.
        Assert.Equal("{azureprimary}&DomainGuid=" + StandIn.TenantId, domain.GetProperty("callURL").GetString());
        var options = Options(domain);
        // Options named "enc." hold EncryptS output under Primary's public key, which DecryptS
        // reverses with the private key.
        string Decrypted(string name) => StandIn.DecryptS(Primary.PrivateKey, options[name]);
        Assert.Equal(application.GetProperty("appId").GetString(), Decrypted("enc.ClientId"));
        Assert.Equal(servicePrincipal.GetProperty("id").GetString(), Decrypted("enc.ServicePrincipalId"));
        Assert.Equal(application.GetProperty("passwordCredentials")[0].GetProperty("secretText").GetString(), Decrypted("enc.ClientSecret"));
        Assert.Equal(StandIn.TenantId, Decrypted("enc.TenantId"));
        // The decrypted value is base64 of a PEM private key; importing it must give the public
        // key posted with the domain info, proving the two belong together.
        var domainKey = new Telreria.RSA { PrivateKey = Encoding.UTF8.GetString(Convert.FromBase64String(Decrypted("enc.DomainPrivateKey"))) };
        Assert.Equal(domain.GetProperty("publicKey").GetString(), domainKey.PublicKey);
        // Empty answers take defaults, as UserName "{user}.{company}"; the hybrid "y" is stored as
        // "Yes", and LogLevel comes out as "1" though no answer sets it.
        var expected = new Dictionary<string, string>
        {
            ["DomainName"] = "examplecorp.onmicrosoft.com", ["ClientGuid"] = ClientGuid, ["CentralHostAddress"] = standIn.Url + "/",
            ["DomainGuid"] = StandIn.TenantId, ["AccountType"] = "AzureAD", ["LogLevel"] = "1", ["JustInTime"] = "1",
            ["FriendlyName"] = "Friendly", ["RmmName"] = "Rmm", ["UserName"] = "{user}.{company}", ["DisplayName"] = "Shown",
            ["AccountDescription"] = "Described", ["Hybrid"] = "Yes", ["HybridDomainGuid"] = "hybrid-guid", ["HourToRun"] = "7",
        };
        // The plain options must match exactly, so any extra or missing one fails.
        Assert.Equal(expected, options.Where(o => !o.Key.StartsWith("enc.")).ToDictionary());
    }

    [Fact]
    public void ConvertPostsTheFunctionAppSettingsWithTheStoredOrANewKey()
    {
        // The first function app carries a stored key, an old call URL and a setting whose prefix
        // is lowercase; the second has only a DomainGuid and an RmmName, so no key.
        const string keptGuid = "0f4e2a71-9c3b-4d58-b16e-7a2c5d9e3f01";
        const string newKeyGuid = "8d3c6b20-4f1a-4e97-a5b8-2c7d0e6f9a14";
        string storedKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(NewKey().PrivateKey));
        var withKey = new Dictionary<string, string>
        {
            ["TechIDManager.DomainGuid"] = keptGuid, ["TechIDManager.DomainPrivateKey"] = storedKey,
            ["TechIDManager.CallURL"] = "https://old.example/call", ["TechIDManager.ClientGuid"] = ClientGuid,
            ["TechIDManager.HourToRun"] = "3", ["techidmanager.FriendlyName"] = "Legacy", ["FUNCTIONS_WORKER_RUNTIME"] = "dotnet",
        };
        var withoutKey = new Dictionary<string, string> { ["TechIDManager.DomainGuid"] = newKeyGuid, ["TechIDManager.RmmName"] = "Rmm" };
        // The Global Administrator role is already active as "role-1", so the installer must reuse
        // it instead of adding a second.
        var roles = new[] { new { id = "role-1", roleTemplateId = AzureAppRegistration.GlobalAdministratorRoleTemplateId } };
        using var standIn = new StandIn(StandIn.Seed(
            new Dictionary<string, object> { [ClientGuid] = Client(new Dictionary<string, object> { [keptGuid] = new { }, [newKeyGuid] = new { } }) },
            new[] { Subscription("9b2f4c61-8e0a-4d3b-a7c5-1f6e2d8a4b90", "Enabled",
                new { name = "techidmgrlegacyrg", functionApps = new { techidmgrlegacyfa = withKey } },
                new { name = "techidmgrbaserg", functionApps = new { techidmgrbasefa = withoutKey } }) }, roles));
        string home = StandIn.NewHome();

        // ClientGuid, GCC y, logout n, check y, convert the first group.
        string output = standIn.Run(home, ClientGuid, "y", "n", "y", "y");

        Assert.Contains("agent updated to a linked azure install.", output);
        Assert.Equal("AzureUSGovernment", standIn.State().GetProperty("cloud").GetString());
        var domain = standIn.Domain(ClientGuid, keptGuid);
        var options = Options(domain);
        // The stored key is posted again as read, still base64, not regenerated.
        Assert.Equal(storedKey, StandIn.DecryptS(Primary.PrivateKey, options["enc.DomainPrivateKey"]));
        var application = standIn.State().GetProperty("tenant").GetProperty("applications")[0];
        Assert.Equal(application.GetProperty("appId").GetString(), StandIn.DecryptS(Primary.PrivateKey, options["enc.ClientId"]));
        // The secret's end time in the options must equal the one the server recorded for the new
        // password.
        Assert.Equal(application.GetProperty("passwordCredentials")[0].GetProperty("endDateTime").GetDateTimeOffset(),
            DateTimeOffset.Parse(StandIn.DecryptS(Primary.PrivateKey, options["enc.ClientSecretEndDateTime"])));
        // Only these keys are posted: settings such as CallURL, ClientGuid, DomainGuid and
        // FUNCTIONS_WORKER_RUNTIME are not copied, while "techidmanager.FriendlyName" still
        // becomes FriendlyName, so the prefix is matched regardless of case. Ordinal order puts
        // capitals ahead of "enc.".
        Assert.Equal(["AzureGraphCloud", "FriendlyName", "HourToRun", "enc.ClientId", "enc.ClientSecret", "enc.ClientSecretEndDateTime",
            "enc.DomainPrivateKey", "enc.ServicePrincipalId", "enc.TenantId"], options.Keys.Order(StringComparer.Ordinal));
        // The "y" to GCC is posted as AzureGraphCloud "usgov", and the legacy settings keep their
        // values.
        Assert.Equal(("usgov", "Legacy", "3"), (options["AzureGraphCloud"], options["FriendlyName"], options["HourToRun"]));
        Assert.Equal("{azureprimary}&DomainGuid=" + keptGuid, domain.GetProperty("callURL").GetString());
        // Still one role, so the active role was found from its template and reused.
        Assert.Single(standIn.State().GetProperty("tenant").GetProperty("directoryRoles").EnumerateArray());

        // Commercial this time; decline the first group, convert the second, which has no key.
        output = standIn.Run(home, "", "n", "n", "y", "n", "y");

        Assert.Contains("No DomainPrivateKey found. Generating one.", output);
        options = Options(standIn.Domain(ClientGuid, newKeyGuid));
        var generated = new Telreria.RSA
        {
            PrivateKey = Encoding.UTF8.GetString(Convert.FromBase64String(StandIn.DecryptS(Primary.PrivateKey, options["enc.DomainPrivateKey"])))
        };
        Assert.NotEmpty(generated.PublicKey);
        Assert.Equal("Rmm", options["RmmName"]);
        // A commercial run posts no AzureGraphCloud option.
        Assert.False(options.ContainsKey("AzureGraphCloud"));
    }

    [Fact]
    public void ClientGuidIsRequiredValidSavedAndNeedsAPrimaryAgent()
    {
        using var standIn = new StandIn(StandIn.Seed(new Dictionary<string, object> { [ClientGuid] = Client() }));
        string home = StandIn.NewHome();

        // An empty answer is refused when there is no saved default yet.
        Assert.Contains("ClientGuid required", standIn.Run(home, ""));
        Assert.Contains("Invalid ClientGuid", standIn.Run(home, "not-a-guid"));
        // The server answers "" for a client it does not know, the same as for a client without a
        // primary agent key.
        Assert.Contains("No Azure Base Agent installed. Install that first.", standIn.Run(home, OtherClientGuid));
        string output = standIn.Run(home, "");
        // The GUID from the third run is offered as the default, so it was saved even though that
        // run stopped for lack of a primary agent.
        Assert.Contains("(default: " + OtherClientGuid + ")", output);
        Assert.Contains("No Azure Base Agent installed. Install that first.", output);
    }

    [Fact]
    public void DeclinedConversionUnknownDomainTakeOverAndRefusedRegistration()
    {
        // Never parsed, only compared as text to show it was not replaced.
        const string storedKey = "-----BEGIN RSA PUBLIC KEY-----\nstored\n-----END RSA PUBLIC KEY-----";
        // Both clients register the tenant's domain; only ClientGuid's has a public key set.
        using var standIn = new StandIn(StandIn.Seed(
            new Dictionary<string, object>
            {
                [ClientGuid] = Client(new Dictionary<string, object> { [StandIn.TenantId] = new { publicKey = storedKey } }),
                [OtherClientGuid] = Client(new Dictionary<string, object> { [StandIn.TenantId] = new { } }),
            },
            new[] { Subscription("9b2f4c61-8e0a-4d3b-a7c5-1f6e2d8a4b90", "Enabled", new { name = "techidmgrlegacyrg" }) }));
        string home = StandIn.NewHome();

        // The legacy group is found, and declining its conversion ends the run instead of starting
        // a new install.
        Assert.Contains("Can't install another instance of TechIDManager.EntraID.", standIn.Run(home, ClientGuid, "n", "n", "y", "n"));
        // A name that is not one of the tenant's domains is refused.
        Assert.Contains("Error: Not a valid domain", standIn.Run(home, ClientGuid, "n", "n", "n", "y", "other.example"));
        // The domain is taken, and the server refuses new info whose public key differs from the
        // stored one, so the take over fails; no application exists afterwards, so this check
        // comes before app registration.
        Assert.Contains("Take over failed.", standIn.Run(home, ClientGuid, "n", "n", "n", "y", "EXAMPLE.COM"));
        Assert.Equal(storedKey, standIn.Domain(ClientGuid, StandIn.TenantId).GetProperty("publicKey").GetString());
        Assert.Empty(standIn.State().GetProperty("tenant").GetProperty("applications").EnumerateArray());

        // The other client's copy has no public key yet, so the info post is accepted and the name
        // is stored lowercased.
        string output = standIn.Run(home, OtherClientGuid, "n", "n", "n", "y", "EXAMPLE.COM", "", "", "", "", "", "", "", "");
        Assert.Contains("Take over worked.", output);
        var domain = standIn.Domain(OtherClientGuid, StandIn.TenantId);
        Assert.Equal("example.com", domain.GetProperty("name").GetString());
        Assert.NotEqual("", domain.GetProperty("publicKey").GetString());

        // Here the registration route answers 503, and the run must stop before creating any
        // application.
        using var down = new StandIn(StandIn.Seed(new Dictionary<string, object> { [ClientGuid] = Client() }, failing: ["/management/domain/new"]));
        Assert.Contains("Error: The domain could not be registered.", down.Run(home, ClientGuid, "n", "n", "n", "y", ""));
        Assert.Empty(down.State().GetProperty("tenant").GetProperty("applications").EnumerateArray());
    }

    [Fact]
    public async Task ResourceGroupSearchKeepsEnabledSubscriptionsAndGroupsEndingInRg()
    {
        // The prefix "techidmgr" matches "TechIDMgrABCrg" in any case, but "techidmgrxyzRG" is
        // left out, so the "rg" suffix is matched case-sensitively; groups in the Disabled
        // subscription are skipped.
        using var standIn = new StandIn(StandIn.Seed(new { }, new[]
        {
            Subscription("9b2f4c61-8e0a-4d3b-a7c5-1f6e2d8a4b90", "Enabled",
                new { name = "TechIDMgrABCrg" }, new { name = "techidmgrnosuffix" }, new { name = "networkrg" }, new { name = "techidmgrxyzRG" }),
            Subscription("c4e81a27-5b9d-4f06-8c3a-7d2e9f1b6a45", "Disabled", new { name = "techidmgrdisabledrg" }),
        }));
        // The search reaches ARM through the /arm/ routes and needs a token issued by the server.
        var search = new ResourceGroupSearch(standIn.Token(), standIn.Url + "/arm/");

        await search.FindResourceGroupsAsync("techidmgr");

        var found = Assert.Single(search.ResourceGroups);
        // The function app name swaps the group's "rg" ending for "fa": "TechIDMgrABCrg" gives
        // "TechIDMgrABCfa".
        Assert.Equal(("9b2f4c61-8e0a-4d3b-a7c5-1f6e2d8a4b90", "TechIDMgrABCrg", "TechIDMgrABCfa"), (found.SubscriptionId, found.ResourceGroupName, found.FunctionAppName));
    }

    [Fact]
    public async Task AppRegistrationReturnsTheSecretsEndAndRefusesAnUnissuedToken()
    {
        using var standIn = new StandIn(StandIn.Seed(new { }));
        // The header uses lowercase "bearer", which passes because the server checks the scheme
        // ignoring case.
        Microsoft.Graph.GraphServiceClient Graph(string token) => new(standIn.Url + "/graph/v1.0/",
            new Microsoft.Graph.DelegateAuthenticationProvider(request =>
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", token);
                return Task.CompletedTask;
            }));

        var results = await AzureAppRegistration.CreateAzureApplicationAsync(Graph(standIn.Token()), "App");

        var secret = standIn.State().GetProperty("tenant").GetProperty("applications")[0].GetProperty("passwordCredentials")[0];
        Assert.Equal(secret.GetProperty("secretText").GetString(), results["Client secret"]);
        Assert.Equal(secret.GetProperty("endDateTime").GetDateTimeOffset(), DateTimeOffset.Parse(results["EndDateTime"]));
        // The secret was requested for two years, so its end must fall between one and three years
        // from now.
        Assert.InRange(DateTimeOffset.Parse(results["EndDateTime"]), DateTimeOffset.UtcNow.AddYears(1), DateTimeOffset.UtcNow.AddYears(3));
        // "made-up" was never issued, so Graph answers 401 and the Graph client throws
        // ServiceException.
        await Assert.ThrowsAsync<Microsoft.Graph.ServiceException>(() => AzureAppRegistration.CreateAzureApplicationAsync(Graph("made-up"), "App"));
    }
}
