// Stand-in for the licence API (RenlaLix's sign-in and FBBkup's activation), a licence server
// that cannot be had here: it refuses every request, always.
using System.Net;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class LicenseApi : StubServer
    {
        public LicenseApi(int port) : base(port) { }

        protected override void Handle(HttpListenerContext context)
        {
            SendJson(context, 401, new JObject
            {
                ["ok"] = false,
                ["message"] = "Refused: this is the licence server stand-in, which accepts no sign-in, session or activation code."
            });
        }
    }
}
