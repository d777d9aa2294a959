// Stand-in for the services the installer talks to and these machines cannot reach: the central
// host service (/management/...), Microsoft Graph v1.0 (/graph/v1.0/...), Azure Resource Manager
// (/arm/...) and the sign-in side of the Azure CLI (/az, which stubs/az forwards its arguments to).
// It keeps its state in memory, starting from the seed file given with --seed, and shows the whole
// state at GET /state. Graph and ARM refuse a bearer token that /az did not issue.
//   dotnet run --project stubs/StandInServer -- --seed "$PWD/stubs/seed.json" --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;

// Loads the seed into one State object that every route shares, most of them under a lock on it,
// and makes client and domain lookups case-insensitive, so a ClientGuid or DomainGuid matches in
// any letter case.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var state = JsonSerializer.Deserialize<State>(File.ReadAllText(app.Configuration["seed"] ?? "seed.json"), JsonSerializerOptions.Web)!;
state.Clients = new(state.Clients, StringComparer.OrdinalIgnoreCase);
foreach (var c in state.Clients.Values) c.Domains = new(c.Domains, StringComparer.OrdinalIgnoreCase);
const string GraphPrefix = "/graph/v1.0";

app.Use((ctx, next) =>
{
    // A path the seed lists under "failing" answers 503, as a service that is down.
    if (state.Failing.Contains(ctx.Request.Path.Value ?? ""))
    {
        ctx.Response.StatusCode = 503;
        return Task.CompletedTask;
    }
    var auth = ctx.Request.Headers.Authorization.ToString();
    // Only the exact strings issued by /az get-access-token pass, with no signature or expiry
    // check; the real Graph and ARM services validate a signed token instead.
    if ((ctx.Request.Path.StartsWithSegments("/graph") || ctx.Request.Path.StartsWithSegments("/arm"))
        && !(auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && state.Tokens.Contains(auth[7..])))
    {
        ctx.Response.StatusCode = 401;
        return ctx.Response.WriteAsJsonAsync(new { error = new { code = "InvalidAuthenticationToken", message = "Access token is not valid." } });
    }
    return next(ctx);
});
app.UseRouting();

app.MapGet("/state", () => { lock (state) return Results.Json(state); });

// The central host service. The ClientGuid comes in the query, the domain fields in the form.
app.MapGet("/management/time", () => DateTime.UtcNow.ToString("o"));
app.MapGet("/management/host/clientguid", (HttpRequest req) => $"{req.Scheme}://{req.Host}/");
app.MapGet("/management/domain/azureprimary/publickey", (string? ClientGuid) =>
{
    lock (state) return state.Clients.GetValueOrDefault(ClientGuid ?? "")?.AzurePrimaryPublicKey ?? "";
});
app.MapPost("/management/domain/new", async (HttpRequest req) =>
{
    var (client, guid, _) = await ReadDomainCall(req);
    lock (state)
    {
        if (client == null) return Results.Json(new { Success = false, Message = "Unknown ClientGuid" });
        if (state.Clients.Values.Any(c => c.Domains.ContainsKey(guid)))
            return Results.Json(new { Success = false, Message = "DomainGuid already in use" });
        client.Domains[guid] = new Domain();
        return Results.Json(new { Success = true, Message = "" });
    }
});
app.MapPost("/management/domain/{call}", async (HttpRequest req, string call) =>
{
    var (client, guid, form) = await ReadDomainCall(req);
    lock (state)
    {
        var domain = client?.Domains.GetValueOrDefault(guid);
        if (domain == null) return "0";
        switch (call)
        {
            case "info":
                // A set public key is not replaced by a different one.
                if (domain.PublicKey != "" && domain.PublicKey != form["PublicKey"]) return "0";
                domain.Name = form["DomainName"].ToString();
                domain.DisplayName = form["DisplayName"].ToString();
                domain.PublicKey = form["PublicKey"].ToString();
                return "1";
            case "option":
                domain.Options[form["Name"].ToString()] = form["Value"].ToString();
                return "1";
            case "callurl":
                domain.CallURL = form["CallURL"].ToString();
                return "1";
        }
        return "0";
    }
});

async Task<(Client?, string, IFormCollection)> ReadDomainCall(HttpRequest req)
{
    var form = await req.ReadFormAsync();
    lock (state) return (state.Clients.GetValueOrDefault(req.Query["ClientGuid"].ToString()), form["DomainGuid"].ToString(), form);
}

// Microsoft Graph v1.0: the tenant, and what the installer creates in it.
app.MapGet(GraphPrefix + "/organization", () => new { value = new[] { new { id = state.Tenant.Id, displayName = state.Tenant.DisplayName } } });
app.MapGet(GraphPrefix + "/domains", () => new { value = state.Tenant.Domains.Select(d => new { id = d, isVerified = true }) });
app.MapPost(GraphPrefix + "/applications", (JsonElement body) =>
{
    var application = new Application(NewId(), NewId(), body.GetProperty("displayName").GetString() ?? "");
    lock (state) state.Tenant.Applications.Add(application);
    return Results.Created($"{GraphPrefix}/applications/{application.Id}", application);
});
app.MapPost(GraphPrefix + "/applications/{id}/{action:regex(^(microsoft.graph.)?addPassword$)}", (string id, JsonElement body) =>
{
    lock (state)
    {
        var application = state.Tenant.Applications.FirstOrDefault(a => a.Id == id);
        if (application == null) return Results.NotFound();
        var credential = body.GetProperty("passwordCredential");
        var password = new PasswordCredential(NewId(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(30)),
            credential.TryGetProperty("endDateTime", out var end) ? end.GetDateTimeOffset() : DateTimeOffset.UtcNow.AddYears(2));
        application.PasswordCredentials.Add(password);
        return Results.Ok(password);
    }
});
app.MapPost(GraphPrefix + "/servicePrincipals", (JsonElement body) =>
{
    lock (state)
    {
        var appId = body.GetProperty("appId").GetString();
        if (!state.Tenant.Applications.Any(a => a.AppId == appId)) return Results.BadRequest();
        var servicePrincipal = new ServicePrincipal(NewId(), appId!);
        state.Tenant.ServicePrincipals.Add(servicePrincipal);
        return Results.Created($"{GraphPrefix}/servicePrincipals/{servicePrincipal.Id}", servicePrincipal);
    }
});
app.MapGet(GraphPrefix + "/directoryRoles", () => { lock (state) return Results.Json(new { value = state.Tenant.DirectoryRoles }); });
app.MapPost(GraphPrefix + "/directoryRoles", (JsonElement body) =>
{
    lock (state)
    {
        var template = body.GetProperty("roleTemplateId").GetString() ?? "";
        if (state.Tenant.DirectoryRoles.Any(r => r.RoleTemplateId == template)) return Results.BadRequest();
        var role = new DirectoryRole(NewId(), template);
        state.Tenant.DirectoryRoles.Add(role);
        return Results.Created($"{GraphPrefix}/directoryRoles/{role.Id}", role);
    }
});
app.MapPost(GraphPrefix + "/directoryRoles/{id}/members/$ref", (string id, JsonElement body) =>
{
    lock (state)
    {
        var role = state.Tenant.DirectoryRoles.FirstOrDefault(r => r.Id == id);
        var member = body.GetProperty("@odata.id").GetString()?.Split('/').Last();
        if (role == null || !state.Tenant.ServicePrincipals.Any(s => s.Id == member)) return Results.NotFound();
        if (role.Members.Contains(member!)) return Results.BadRequest();
        role.Members.Add(member!);
        return Results.NoContent();
    }
});

// Azure Resource Manager: subscriptions, their resource groups and the function apps' settings.
app.MapGet("/arm/subscriptions", () => new
{
    value = state.Subscriptions.Select(s => new { id = "/subscriptions/" + s.Id, subscriptionId = s.Id, displayName = s.Name, state = s.State })
});
// Real ARM rejects a call without an api-version query parameter; this stub ignores the query.
app.MapGet("/arm/subscriptions/{id}/resourcegroups", (string id) =>
{
    var subscription = state.Subscriptions.FirstOrDefault(s => s.Id == id);
    return subscription == null ? Results.NotFound() : Results.Json(new { value = subscription.ResourceGroups.Select(g => new { name = g.Name }) });
});
app.MapPost("/arm/subscriptions/{id}/resourceGroups/{group}/providers/Microsoft.Web/sites/{site}/config/appsettings/list", (string id, string group, string site) =>
{
    var settings = state.Subscriptions.FirstOrDefault(s => s.Id == id)?.ResourceGroups
        .FirstOrDefault(g => g.Name.Equals(group, StringComparison.OrdinalIgnoreCase))?.FunctionApps.GetValueOrDefault(site);
    return settings == null ? Results.NotFound() : Results.Json(new { name = "appsettings", properties = settings });
});

// The Azure CLI: stubs/az posts its arguments here and prints the answer.
app.MapPost("/az", async (HttpRequest req) =>
{
    var words = (await req.ReadFormAsync())["args"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string command = string.Join(' ', words.TakeWhile(w => !w.StartsWith("--")));
    string Option(string name) => words.SkipWhile(w => w != name).Skip(1).FirstOrDefault() ?? "";
    var indented = new JsonSerializerOptions { WriteIndented = true };
    lock (state)
    {
        switch (command)
        {
            case "cloud set":
                state.Cloud = Option("--name");
                return Results.Text("");
            // Login answers at once with the seeded subscriptions, while the real az login runs an
            // interactive sign-in.
            case "login":
            case "account list":
                return Results.Text(JsonSerializer.Serialize(state.Subscriptions.Select(s => new
                {
                    id = s.Id, name = s.Name, state = s.State, tenantId = state.Tenant.Id, user = new { name = state.Tenant.User, type = "user" }
                }), indented));
            case "logout":
                // Logout drops every issued token, so later Graph or ARM calls get 401; with the
                // real CLI, an access token already handed out stays valid until it expires.
                state.Tokens.Clear();
                return Results.Text("");
            case "account set":
                if (!state.Subscriptions.Any(s => s.Id == Option("--subscription"))) return Results.BadRequest();
                state.CurrentSubscription = Option("--subscription");
                return Results.Text("");
            case "account get-access-token":
                // The token is random hex, not the JWT the real CLI returns, so code that decodes
                // its claims fails here.
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                state.Tokens.Add(token);
                var expires = DateTimeOffset.Now.AddHours(1);
                return Results.Text(JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["accessToken"] = token, ["expiresOn"] = expires.ToString("yyyy-MM-dd HH:mm:ss.ffffff"),
                    ["expires_on"] = expires.ToUnixTimeSeconds(), ["subscription"] = state.CurrentSubscription,
                    ["tenant"] = state.Tenant.Id, ["tokenType"] = "Bearer",
                }, indented));
        }
        return Results.BadRequest();
    }
});

app.Run();

static string NewId() => Guid.NewGuid().ToString();

class State
{
    public Tenant Tenant { get; set; } = new();
    public List<Subscription> Subscriptions { get; set; } = new();
    public Dictionary<string, Client> Clients { get; set; } = new();
    public string Cloud { get; set; } = "";
    public string CurrentSubscription { get; set; } = "";
    public HashSet<string> Tokens { get; set; } = new();
    public List<string> Failing { get; set; } = new();
}
class Tenant
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string User { get; set; } = "";
    public List<string> Domains { get; set; } = new();
    public List<Application> Applications { get; set; } = new();
    public List<ServicePrincipal> ServicePrincipals { get; set; } = new();
    public List<DirectoryRole> DirectoryRoles { get; set; } = new();
}
class Subscription
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string State { get; set; } = "Enabled";
    public List<ResourceGroup> ResourceGroups { get; set; } = new();
}
class ResourceGroup
{
    public string Name { get; set; } = "";
    // Function app name -> its app settings.
    public Dictionary<string, Dictionary<string, string>> FunctionApps { get; set; } = new();
}
class Client
{
    public string AzurePrimaryPublicKey { get; set; } = "";
    // DomainGuid -> the registered domain.
    public Dictionary<string, Domain> Domains { get; set; } = new();
}
class Domain
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public Dictionary<string, string> Options { get; set; } = new();
    public string CallURL { get; set; } = "";
}
record Application(string Id, string AppId, string DisplayName)
{
    public List<PasswordCredential> PasswordCredentials { get; } = new();
}
record PasswordCredential(string KeyId, string SecretText, DateTimeOffset EndDateTime);
record ServicePrincipal(string Id, string AppId);
record DirectoryRole(string Id, string RoleTemplateId)
{
    public List<string> Members { get; } = new();
}
