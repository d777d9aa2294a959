using Telreria.RESTData;

namespace Telreria.Shared.REST
{
    /// <summary>
    /// Client of the central host service. Its base address is the host the central address
    /// answers for the ClientGuid, and every call carries the ClientGuid in its query. The domain
    /// calls also send DomainGuid (in the form body); DomainPrivateKey is held and never sent.
    /// Routes:
    ///   GET  /management/domain/azureprimary/publickey  the public key of the client's Azure primary agent, "" when none
    ///   POST /management/domain/new      DomainGuid                              SimpleReturn JSON
    ///   POST /management/domain/info     DomainGuid, DomainName, DisplayName, PublicKey   1, or 0 on failure
    ///   POST /management/domain/option   DomainGuid, Name, Value                  1, or 0 on failure
    ///   POST /management/domain/callurl  DomainGuid, CallURL                      1, or 0 on failure
    /// </summary>
    public class CentralHost : RESTClient
    {
        public Guid DomainGuid = Guid.Empty;
        public string DomainPrivateKey = "";
        public readonly DomainCalls domain;

        public CentralHost(string clientGuid)
        {
            Setup(GetHostAddressFromClientGuid(clientGuid));
            nvc["ClientGuid"] = clientGuid.ToUpper();
            domain = new DomainCalls(this);
        }

        public class DomainCalls
        {
            private readonly CentralHost host;

            public DomainCalls(CentralHost host)
            {
                this.host = host;
            }

            public string GetAzurePrimaryPublicKey()
            {
                return host.Get("/management/domain/azureprimary/publickey");
            }

            public SimpleReturn PostNew()
            {
                return host.Deserialize(Post("new", new()), new SimpleReturn()) ?? new SimpleReturn();
            }

            public int PostInfo(string domainName, string displayName, string publicKey)
            {
                return PostInt("info", new() { { "DomainName", domainName }, { "DisplayName", displayName }, { "PublicKey", publicKey } });
            }

            public int PostOption(string name, string value)
            {
                return PostInt("option", new() { { "Name", name }, { "Value", value } });
            }

            public int PostCallURL(string url)
            {
                return PostInt("callurl", new() { { "CallURL", url } });
            }

            private int PostInt(string route, Dictionary<string, string> form)
            {
                return int.TryParse(Post(route, form), out int result) ? result : 0;
            }

            private string Post(string route, Dictionary<string, string> form)
            {
                form["DomainGuid"] = host.DomainGuid.ToString();
                return host.Post("/management/domain/" + route, new FormUrlEncodedContent(form));
            }
        }
    }
}
