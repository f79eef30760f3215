// Stand-in for the maker's Seltezo.WebServer library (see Server.cs).
using System;
using System.Text;
using System.Threading.Tasks;

namespace Seltezo.WebServer
{
    /// <summary>
    /// Hands a request with valid Basic credentials to the inner server, and answers any other
    /// with 401.
    /// </summary>
    public class BasicAuthServer : Server
    {
        readonly Func<string, string, bool> _authenticate;
        readonly Server _server;
        readonly string _realm;

        public BasicAuthServer(Func<string, string, bool> authenticate, Server server, string realm)
        {
            _authenticate = authenticate;
            _server = server;
            _realm = realm;
        }

        /// <summary>
        /// Reads the user and password of a Basic Authorization header.
        /// </summary>
        public static bool TryGetCredentials(ServerContext ctx, out string user, out string password)
        {
            user = password = null;
            if (!ctx.RequestHeaders.TryGetFirst("Authorization", out var auth) || !auth.StartsWith("Basic ")) return false;
            var bytes = new byte[auth.Length];
            if (!Convert.TryFromBase64String(auth.Substring(6), bytes, out var length)) return false;
            var pair = Encoding.UTF8.GetString(bytes, 0, length).Split(':', 2);
            if (pair.Length != 2) return false;
            user = pair[0];
            password = pair[1];
            return true;
        }

        public static Task SendUnauthorizedAsync(ServerContext ctx, string realm)
        {
            ctx.StatusCode = 401;
            ctx.ResponseHeaders["WWW-Authenticate"] = $"Basic realm=\"{realm}\"";
            return ctx.SendTextAsync("Unauthorized", "text/plain");
        }

        public override async Task<bool> HandleAsync(ServerContext ctx)
        {
            if (TryGetCredentials(ctx, out var user, out var password) && _authenticate(user, password))
            {
                return await _server.HandleAsync(ctx);
            }
            await SendUnauthorizedAsync(ctx, _realm);
            return true;
        }
    }
}
