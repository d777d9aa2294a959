/*
 * Starts the StandInServer project's built DLL as a separate process, seeded from a JSON file the
 * test writes, and blocks until its /state endpoint answers. Tests then read the server's recorded
 * state through State and Domain, ask its /az endpoint for a token, or drive the built installer
 * under `script` with its host addresses pointed at the server. Built and FindRoot derive every
 * DLL path from the solution root and the test build's configuration folder. Dispose kills the
 * server's process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telreria;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

/// <summary>
/// The stand-in server of stubs/, started with a seed the test writes; and the installer run at a
/// pseudo-terminal against it.
/// </summary>
public sealed class StandIn : IDisposable
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// For a base directory of …/bin/Debug/net10.0/ the parent is Debug, so the projects are read
    /// from the same configuration the tests were built with.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    /// <summary>
    /// Static initializers run in declaration order, so Root and Configuration are set before Built
    /// reads them here; moving this line above them would hand Built a null value.
    /// </summary>
    public static readonly string InstallerDll = Built("src/TechIDManager/EntraID/Installer", "TechIDManager.EntraID.Installer");
    public const string TenantId = "5d0a6b1e-3c1f-4b7e-9a54-2f8c1e7d9b30";

    public readonly string Url;
    readonly Process process;

    public StandIn(object seed)
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        string seedFile = Path.GetTempFileName();
        // Web options write camelCase names, which the anonymous seed objects already use.
        File.WriteAllText(seedFile, JsonSerializer.Serialize(seed, JsonSerializerOptions.Web));
        var psi = new ProcessStartInfo("dotnet", [Built("stubs/StandInServer", "StandInServer"), "--seed", seedFile, "--urls", Url]);
        // The double underscore is the configuration section separator for environment variables,
        // so this sets Logging:LogLevel:Default on the server.
        psi.Environment["Logging__LogLevel__Default"] = "Warning";
        process = Process.Start(psi)!;
        // Attempts 0 to 99 swallow the failure and sleep 200 ms, roughly 20 seconds in all; on
        // attempt 100 the exception leaves the constructor.
        for (int i = 0; ; i++)
        {
            try { State(); return; }
            catch when (i < 100) { Thread.Sleep(200); }
        }
    }

    public JsonElement State()
    {
        using var http = new HttpClient();
        // GetStringAsync throws on a non-success status as well as on a refused connection, which
        // is what the constructor's polling waits out.
        return JsonDocument.Parse(http.GetStringAsync(Url + "/state").Result).RootElement;
    }

    public JsonElement Domain(string clientGuid, string domainGuid)
    {
        // Each GetProperty is case-sensitive and throws KeyNotFoundException when a key is absent,
        // so clientGuid must be spelled as in the seed.
        return State().GetProperty("clients").GetProperty(clientGuid).GetProperty("domains").GetProperty(domainGuid);
    }

    /// <summary>A token the az stand-in issues, as the installer gets it.</summary>
    public string Token()
    {
        using var http = new HttpClient();
        var reply = http.PostAsync(Url + "/az", new FormUrlEncodedContent(new Dictionary<string, string> { { "args", "account get-access-token --resource x" } })).Result;
        return JsonDocument.Parse(reply.Content.ReadAsStringAsync().Result).RootElement.GetProperty("accessToken").GetString()!;
    }

    /// <summary>
    /// Runs the built installer under `script`, which gives it a pseudo-terminal, types the answers
    /// and returns what it printed.
    /// </summary>
    public string Run(string home, params string[] answers)
    {
        // -q keeps script quiet, -e returns the child's exit code, -c runs the command, and
        // /dev/null discards the typescript file.
        var psi = new ProcessStartInfo("script", ["-qec", $"dotnet \"{InstallerDll}\"", "/dev/null"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // Putting stubs/ first makes its commands win over same-named ones later in PATH.
        psi.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["HOME"] = home;
        psi.Environment["AZ_STUB_URL"] = Url;
        psi.Environment["TECHIDMANAGER_CENTRALHOST"] = Url + "/";
        psi.Environment["TECHIDMANAGER_GRAPH"] = Url + "/graph/";
        psi.Environment["TECHIDMANAGER_ARM"] = Url + "/arm/";
        using var installer = Process.Start(psi)!;
        // Reading starts before any input is written so a full output pipe cannot stall the
        // installer while the test writes or waits.
        var output = installer.StandardOutput.ReadToEndAsync();
        // The last newline is the key that ends the closing Console.ReadKey.
        installer.StandardInput.Write(string.Join("\n", answers) + "\n\n");
        installer.StandardInput.Flush();
        // After two minutes the whole tree is killed; the pipe then closes and output.Result
        // completes with whatever was printed.
        if (!installer.WaitForExit(120_000))
        {
            installer.Kill(true);
        }
        return output.Result;
    }

    public void Dispose()
    {
        process.Kill(true);
        process.WaitForExit();
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is released on Stop for the caller to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewHome() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// A seed: the tenant with its domains, the subscriptions, the clients with their primary
    /// public key and registered domains, and the paths that answer 503.
    /// </summary>
    public static object Seed(object clients, object? subscriptions = null, object? directoryRoles = null, string[]? failing = null) => new
    {
        tenant = new
        {
            id = TenantId,
            displayName = "Example Corporation",
            user = "admin@examplecorp.onmicrosoft.com",
            domains = new[] { "example.com", "examplecorp.onmicrosoft.com", "examplecorpdev.onmicrosoft.com" },
            directoryRoles = directoryRoles ?? Array.Empty<object>(),
        },
        subscriptions = subscriptions ?? Array.Empty<object>(),
        clients,
        failing = failing ?? [],
    };

    /// <summary>Reads what RSA.EncryptS wrote, as the primary agent does with its private key.</summary>
    public static string DecryptS(string privateKey, string encrypted)
    {
        using var rsa = System.Security.Cryptography.RSA.Create();
        rsa.ImportFromPem(privateKey);
        // The text has the form rsaPart:aesPart; base64 contains no colon, so the split is
        // unambiguous.
        string[] parts = encrypted.Split(':');
        // The RSA part holds only the UTF-8 passphrase, and a wrong private key makes Decrypt
        // throw CryptographicException.
        string passphrase = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(parts[0]), RSAEncryptionPadding.OaepSHA256));
        return CryptoEngine.Decrypt(parts[1], passphrase, CryptoEngine.CryptoAlg.AES256);
    }

    static string Built(string project, string name)
    {
        // Built("stubs/StandInServer", "StandInServer") in Debug gives
        // Root/stubs/StandInServer/bin/Debug/net10.0/StandInServer.dll.
        return Path.Combine(Root, project, "bin", Configuration, "net10.0", name + ".dll");
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs parent directories until one holds Security.slnx, so the tests must run from
        // below the solution folder.
        while (!File.Exists(Path.Combine(dir.FullName, "Security.slnx")))
        {
            dir = dir.Parent!;
        }
        return dir.FullName;
    }
}
