/*
 * Unit tests for the Telreria library: log level filtering, rotation, compression and deletion;
 * CSV round trips; each CryptoEngine algorithm; JSON defaults; Consts conversions; RESTClient
 * against a local echo listener; RSA.EncryptS output read back by StandIn.DecryptS; and
 * CentralHost domain calls against a StandIn server. Tests that change static settings such as
 * BasicLogger.MaxLogFileSize or Consts.CentralHostAddress restore them in finally, and since test
 * parallelization is off for the assembly, no other test runs while they are changed.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Telreria;
using Telreria.RESTData;
using Telreria.Shared.REST;

namespace Security.Tests;

public class TelreriaTests
{
    [Fact]
    public void BasicLoggerWritesByLevelRotatesCompressesAndDeletes()
    {
        string dir = StandIn.NewHome();
        var logger = new BasicLogger("test", BasicLogger.LogLevels.Warning, dir, false);
        logger.Log("below the level", BasicLogger.LogLevels.Info);
        logger.Log("at the level", BasicLogger.LogLevels.Warning);
        Assert.DoesNotContain("below the level", logger.GetLogContents());
        Assert.Contains("at the level", logger.GetLogContents());

        // MaxLogFileSize is lowered only while the second logger is built; the existing log
        // already exceeds 10 bytes, so construction moves it to a test.*.log file and the new
        // logger starts empty.
        int maxSize = BasicLogger.MaxLogFileSize;
        BasicLogger.MaxLogFileSize = 10;
        try { logger = new BasicLogger("test", BasicLogger.LogLevels.Warning, dir, false); }
        finally { BasicLogger.MaxLogFileSize = maxSize; }
        Assert.DoesNotContain("at the level", logger.GetLogContents());
        string rotated = Assert.Single(Directory.GetFiles(dir, "test.*.log"));
        Assert.Contains("at the level", File.ReadAllText(rotated));

        File.SetLastWriteTime(rotated, DateTime.Now.AddDays(-BasicLogger.DaysToKeepLogsUncompressed - 1));
        logger.CompressOlderLogs();
        Assert.False(File.Exists(rotated));
        File.SetLastWriteTime(rotated + ".gz", DateTime.Now.AddDays(-BasicLogger.DaysToKeepLogsCompressed - 1));
        logger.DeleteOlderLogs();
        Assert.Empty(Directory.GetFiles(dir, "test.*.gz"));
    }

    public class Row
    {
        public string Name { get; set; } = "";
        public string Note { get; set; } = "";
        public int? Count { get; set; }
        public bool Flag { get; set; }
    }

    [Fact]
    public void CsvSerializesAndParsesBackWithEscapedFieldsAndReportsBadLines()
    {
        // The first row holds a comma and quotes; the second holds a newline and quotes, with
        // Count null and Flag false.
        var rows = new List<Row>
        {
            new() { Name = "plain", Note = "a, \"quoted\" note", Count = 3, Flag = true },
            new() { Name = "second", Note = "two" + Environment.NewLine + "\"lines\"" },
        };
        string csv = CSV.Serialize(rows);
        // A field with a comma or quote is wrapped in quotes and its inner quotes doubled: a,
        // "quoted" note becomes "a, ""quoted"" note".
        Assert.StartsWith("Name,Note,Count,Flag" + Environment.NewLine + "plain,\"a, \"\"quoted\"\" note\",3,True", csv);

        // The appended line does not parse as a Row; it is reported in bad while the two good rows
        // still come back.
        var back = CSV.Deserialize<Row>(csv + Environment.NewLine + "one,two,three", out var bad).ToList();

        // Comparing tuples checks that the null Count and the multi-line Note survive the round
        // trip.
        Assert.Equal(rows.Select(r => (r.Name, r.Note, r.Count, r.Flag)), back.Select(r => (r.Name, r.Note, r.Count, r.Flag)));
        Assert.Equal("CSV could not be parsed: 'one,two,three'.", Assert.Single(bad));
        // An unterminated quote yields an error string rather than an exception.
        Assert.StartsWith("~Error Deserializing malformed CSV data", CSV.RemoveEscapes("\"open"));
    }

    [Fact]
    public void CryptoEngineRoundTripsEachAlgorithmAndFailsWithAWrongPassphrase()
    {
        string text = CryptoEngine.TestInputLong;
        // A wrong passphrase may either throw CryptographicException or return other text; mapping
        // the throw to null lets both pass the NotEqual checks.
        static string? Attempt(Func<string> decrypt)
        {
            try { return decrypt(); }
            catch (CryptographicException) { return null; }
        }
        foreach (var alg in new[] { CryptoEngine.CryptoAlg.TripleDES, CryptoEngine.CryptoAlg.AES256, CryptoEngine.CryptoAlg.AESGCM, CryptoEngine.CryptoAlg.ChaCha })
        {
            string encrypted = CryptoEngine.Encrypt(text, "correct horse battery", alg);
            Assert.Equal(text, CryptoEngine.Decrypt(encrypted, "correct horse battery", alg));
            Assert.NotEqual(text, Attempt(() => CryptoEngine.Decrypt(encrypted, "wrong passphrase", alg)));
            Assert.True(CryptoEngine.KeyCheck("correct horse battery", out _, alg));
        }
        string salted = CryptoEngineAES256.EncryptNew(text, "correct horse battery");
        Assert.Equal(text, CryptoEngineAES256.DecryptNew(salted, "correct horse battery"));
        Assert.NotEqual(text, Attempt(() => CryptoEngineAES256.DecryptNew(salted, "wrong passphrase")));
        Assert.Equal(text, CryptoEngineAES256.DecryptNew(CryptoEngine.Encrypt(text, "old", CryptoEngine.CryptoAlg.AES256), "old"));
        // A passphrase whose characters take more than one byte each.
        Assert.Equal(text, CryptoEngine.Decrypt(CryptoEngine.Encrypt(text, "Schlüssel", CryptoEngine.CryptoAlg.TripleDES), "Schlüssel", CryptoEngine.CryptoAlg.TripleDES));
        Assert.Equal(text, CryptoEngineAES256.DecryptNew(CryptoEngine.Encrypt(text, "Schlüssel", CryptoEngine.CryptoAlg.AES256), "Schlüssel"));
        // For TripleDES, "abc" is repeated to 24 characters, eight copies; with default arguments
        // the result is 32 characters.
        Assert.Equal("abcabcabcabcabcabcabcabc", CryptoEngine.MakeKeyTheRightSize("abc", 0, CryptoEngine.CryptoAlg.TripleDES));
        Assert.Equal(32, CryptoEngine.MakeKeyTheRightSize("abc").Length);
    }

    /// <summary>
    /// DomainGuid is a public field, so it is serialized only because the JSON defaults include
    /// fields.
    /// </summary>
    public class Holder
    {
        public Guid DomainGuid;
        public string Name { get; set; } = "";
    }

    [Fact]
    public void JsonUsesTheProductDefaults()
    {
        var holder = new Holder { DomainGuid = Guid.NewGuid(), Name = "n" };
        // The expected output puts the property Name ahead of the field DomainGuid.
        Assert.Equal($"{{\"Name\":\"n\",\"DomainGuid\":\"{holder.DomainGuid}\"}}", JSON.Serialize(holder));
        Assert.Contains(Environment.NewLine, JSON.SerializePretty(holder));
        var stream = new MemoryStream();
        // Disposing the writer flushes it into the stream; MemoryStream.ToArray still works after
        // the stream is closed.
        using (var writer = new StreamWriter(stream)) { JSON.Serialize(writer, holder); }
        Assert.Equal(JSON.Serialize(holder), Encoding.UTF8.GetString(stream.ToArray()));

        Assert.Equal("x", JSON.Deserialize<Holder>("{\"name\":\"x\",}").Name);
        // A null DomainGuid would not bind to a Guid field; after FixPossibleNullGuids it comes
        // back as Guid.Empty.
        Assert.Equal(Guid.Empty, JSON.Deserialize<Holder>(JSON.FixPossibleNullGuids("{\"DomainGuid\":null,\"Name\":\"y\"}")).DomainGuid);
        // Unparseable input returns the fallback object itself, not a copy.
        Assert.Same(holder, JSON.TryDeserialize("{not json", holder));

        var options = new System.Text.Json.JsonSerializerOptions();
        JSON.SetDefaultJsonOptions(options);
        Assert.True(options.IncludeFields && options.PropertyNameCaseInsensitive && options.AllowTrailingCommas);
    }

    [Fact]
    public void ConstsConvertSizesAnswersAndCodes()
    {
        Assert.Equal("5.583server", Consts.Version);
        // 1536 = 1.5 × 1024 gives "1.5 Kb", while 512 is under 1024 and stays in bytes as "512b".
        Assert.Equal("1.5 Kb", Consts.FormatDriveSizeTGMKByte(1536));
        Assert.Equal("2.0 Gb", Consts.FormatDriveSizeTGMKByte(2.0 * 1024 * 1024 * 1024));
        Assert.Equal("512b", Consts.FormatDriveSizeTGMKByte(512));
        Assert.Equal(1536, Consts.GetDriveSizeTGMKByte("1.5 Kb"));
        // "3 TB" parses regardless of case, but "3Tb" without the space gives 0.
        Assert.Equal(3.0 * 1024 * 1024 * 1024 * 1024, Consts.GetDriveSizeTGMKByte("3 TB"));
        Assert.Equal(0, Consts.GetDriveSizeTGMKByte("3Tb"));

        // An empty string counts as yes only when the second argument is true.
        Assert.True(Consts.IsStringYesOneTrue("Yes") && Consts.IsStringYesOneTrue("1") && Consts.IsStringYesOneTrue("", true));
        Assert.False(Consts.IsStringYesOneTrue("no") || Consts.IsStringYesOneTrue(""));
        Assert.True(Consts.IsStringYesOrEmpty("") && Consts.IsStringSuggestOrForce("Force"));
        Assert.False(Consts.IsStringYesOrEmpty("no") || Consts.IsStringSuggestOrForce("yes"));

        Assert.Equal("A-L", Consts.AccountType.AccountTypeToCode(Consts.AccountType.SharedAzureAD));
        Assert.Equal("Other", Consts.AccountType.AccountTypeToCode("Other"));
        Assert.Equal("PAM AzureAD", Consts.AccountType.AccountTypeToDescription("AzureAD"));
        Assert.Equal("", Consts.AccountType.AccountTypeToDescription("Other"));
        Assert.True(Consts.AgentType.IsManaged("Static") && Consts.AgentType.IsJustInTime("JIT"));
        Assert.Equal("Just-In-Time", Consts.AgentType.AgentTypeToDescription("JIT"));
        Assert.Equal("Hidden", Consts.VaultAccess.ToFriendly("hidden"));
        Assert.False(Consts.VaultAccess.IsValid("secret"));
        Assert.True(Consts.ReleaseStability.Valid("beta") && Consts.ReleaseProduct.Valid("agent") && Consts.ReleasePlatform.Valid("azure"));
        Assert.False(Consts.ReleaseStability.Valid("alpha") || Consts.ReleaseProduct.Valid("x") || Consts.ReleasePlatform.Valid("linux"));
    }

    /// <summary>A listener on 127.0.0.1 that echoes each request and records it.</summary>
    sealed class Echo : IDisposable
    {
        /// <summary>
        /// The trailing slash is needed because HttpListener prefixes must end in one.
        /// </summary>
        public readonly string Url;
        public readonly ConcurrentQueue<string> Requests = new();
        readonly HttpListener listener = new();

        public Echo()
        {
            Url = $"http://127.0.0.1:{StandIn.FreePort()}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var ctx = await listener.GetContextAsync();
                    string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                    // The record is method, raw URL, then the X-Test header value joined straight
                    // to the body, so header "h" and body "body" give "hbody".
                    string seen = $"{ctx.Request.HttpMethod} {ctx.Request.RawUrl} {ctx.Request.Headers["X-Test"]}{body}";
                    Requests.Enqueue(seen);
                    string path = ctx.Request.Url!.AbsolutePath;
                    // Only /fail answers 500; every other path answers 200.
                    ctx.Response.StatusCode = path == "/fail" ? 500 : 200;
                    // The client-GUID lookup path answers with a fixed host address; other paths
                    // echo the record.
                    byte[] reply = Encoding.UTF8.GetBytes(path == "/management/host/clientguid" ? "http://host.example/" : seen);
                    await ctx.Response.OutputStream.WriteAsync(reply);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    [Fact]
    public async Task RestClientSendsTheQueryRecordsFailuresSkipsWhenOfflineAndCachesHosts()
    {
        using var echo = new Echo();
        var client = new RESTClient(echo.Url);
        client.nvc["ClientGuid"] = "C1";
        // The client adds MachineName, Version and its nvc entries to every query, in this order,
        // before the per-call parameters.
        string query = "MachineName=" + Uri.EscapeDataString(Environment.MachineName) + "&Version=" + Consts.Version + "&ClientGuid=C1";
        StringContent Body() => new("body");

        Assert.Equal($"GET /x?{query}&a=b ", client.Get("/x", HttpUtility.ParseQueryString("a=b")));
        // A space in a parameter value is sent as +.
        Assert.Equal($"GET /x?{query}&a=b+c ", client.Get("/x", new System.Collections.Specialized.NameValueCollection { { "a", "b c" } }));
        Assert.Equal($"GET /x?{query} ", await client.AsyncGet("/x"));
        Assert.Equal($"POST /x?{query} body", client.Post("/x", Body()));
        Assert.Equal($"POST /x?{query} body", await client._Post("/x", Body()));
        Assert.Equal($"PUT /x?{query} body", client.Put("/x", Body()));
        Assert.Equal($"PUT /x?{query} body", await client._Put("/x", Body()));
        Assert.Equal($"DELETE /x?{query} ", client.Delete("/x"));
        Assert.Equal($"DELETE /x?{query} ", await client._Delete("/x"));
        Assert.Equal($"PATCH /x?{query} hbody", client.SendTry("/x", Body(), new() { { "X-Test", "h" } }, HttpMethod.Patch));
        Assert.Equal($"GET /x?{query} ", client.SendConnected("/x", null));
        Assert.Equal($"GET /x?{query} ", Encoding.UTF8.GetString(client.GetBytes("/x")!));
        Assert.Equal("ok", client.Deserialize("{\"Success\":true,\"Message\":\"ok\"}", new SimpleReturn())!.Message);
        Assert.False(client.HasLastException());

        // On a failed status Get returns an empty string and keeps the exception for
        // GetLastException.
        Assert.Equal("", client.Get("/fail"));
        client.GetLastException(out var error, out _, out string location);
        Assert.Contains("InternalServerError", error!.Message);
        Assert.Equal("Get[/fail)", location);
        // SendTry throws instead of recording, and the default client stays connected after
        // failures.
        Assert.Throws<Exception>(() => client.SendTry("/fail", null));
        Assert.True(client.connected);
        var fallback = new SimpleReturn();
        Assert.Same(fallback, client.Deserialize("{bad", fallback));

        var skipping = new RESTClient(echo.Url, 10, true);
        Assert.Equal("", skipping.Get("/fail"));
        Assert.False(skipping.connected);
        int seen = echo.Requests.Count;
        Assert.Equal("", skipping.Get("/x"));
        Assert.Null(skipping.GetBytes("/x"));
        Assert.Equal(seen, echo.Requests.Count);
        // CheckConnection sets connected back to true once the echo answers.
        Assert.True(skipping.CheckConnection());
        Assert.True(skipping.connected);

        string central = Consts.CentralHostAddress;
        Consts.CentralHostAddress = echo.Url;
        try
        {
            string clientGuid = Guid.NewGuid().ToString();
            seen = echo.Requests.Count;
            // The second lookup for the same client GUID sends no request, so only one is counted,
            // and its query carries the GUID in upper case.
            Assert.Equal("http://host.example/", client.GetHostAddressFromClientGuid(clientGuid));
            Assert.Equal("http://host.example/", client.GetHostAddress(clientGuid, ""));
            Assert.Equal(seen + 1, echo.Requests.Count);
            Assert.Contains("ClientGuid=" + clientGuid.ToUpper(), echo.Requests.Last());
        }
        finally { Consts.CentralHostAddress = central; }
    }

    [Fact]
    public void RsaEncryptsTextLongerThanOneBlockForThePrivateKeyOnly()
    {
        var key = new Telreria.RSA();
        key.CreateKey(2048);
        var other = new Telreria.RSA();
        other.CreateKey(2048);
        // The input is a base64 PEM private key of about two kilobytes, far past the 190 bytes
        // OAEP-SHA256 allows per 2048-bit block; only the passphrase goes through RSA.
        string input = Convert.ToBase64String(Encoding.UTF8.GetBytes(key.PrivateKey));

        string encrypted = new Telreria.RSA { PublicKey = key.PublicKey }.EncryptS(input);

        Assert.Equal(input, StandIn.DecryptS(key.PrivateKey, encrypted));
        // The other key pair cannot read the RSA part, so decryption throws.
        Assert.ThrowsAny<CryptographicException>(() => StandIn.DecryptS(other.PrivateKey, encrypted));
    }

    [Fact]
    public void CentralHostDomainCallsKeepTheServiceRules()
    {
        const string clientGuid = "4C1D8E2A-7B3F-4E60-9A15-D2F8B0C6E743";
        using var standIn = new StandIn(StandIn.Seed(new Dictionary<string, object>
        {
            [clientGuid] = new { azurePrimaryPublicKey = "primary key", domains = new { } }
        }));
        string central = Consts.CentralHostAddress;
        Consts.CentralHostAddress = standIn.Url + "/";
        try
        {
            var host = new CentralHost(clientGuid.ToLower()) { DomainGuid = Guid.NewGuid(), DomainPrivateKey = "never sent" };
            Assert.Equal(standIn.Url + "/", host.BaseAddress!.ToString());
            Assert.Equal("primary key", host.domain.GetAzurePrimaryPublicKey());
            // An unknown client GUID yields an empty key rather than an error.
            Assert.Equal("", new CentralHost(Guid.NewGuid().ToString()).domain.GetAzurePrimaryPublicKey());

            // Posting an option before PostNew registers the domain returns 0.
            Assert.Equal(0, host.domain.PostOption("Name", "before registering"));
            Assert.True(host.domain.PostNew().Success);
            // A second PostNew with the same DomainGuid is refused with this message.
            var again = host.domain.PostNew();
            Assert.False(again.Success);
            Assert.Contains("DomainGuid already in use", again.Message);
            Assert.Equal(1, host.domain.PostInfo("example.com", "Example", "key A"));
            Assert.Equal(0, host.domain.PostInfo("example.com", "Example", "key B"));
            Assert.Equal(1, host.domain.PostOption("Name", "value"));
            Assert.Equal(1, host.domain.PostCallURL("{azureprimary}"));

            var domain = standIn.Domain(clientGuid, host.DomainGuid.ToString());
            Assert.Equal(("key A", "value", "{azureprimary}"),
                (domain.GetProperty("publicKey").GetString(), domain.GetProperty("options").GetProperty("Name").GetString(), domain.GetProperty("callURL").GetString()));
            // The domain private key set on the host never shows up anywhere in the server's
            // recorded state.
            Assert.DoesNotContain("never sent", standIn.State().ToString());
        }
        finally { Consts.CentralHostAddress = central; }
    }
}
