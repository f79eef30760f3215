// Stand-in for the maker's Seltezo.WebServer library, which is not in this repository: a small
// working replacement on System.Net.HttpListener, with only the members its callers use.
using System;
using System.Net;
using System.Threading.Tasks;

namespace Seltezo.WebServer
{
    /// <summary>
    /// A server answers requests. HandleAsync returns false when it has no answer, and a request
    /// that nothing answers gets 404.
    /// </summary>
    public abstract class Server
    {
        public abstract Task<bool> HandleAsync(ServerContext ctx);

        /// <summary>
        /// Listens on the port on all interfaces and serves, each request on its own task, until
        /// the process ends.
        /// </summary>
        public void StartServer(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://*:{port}/");
            listener.Start();
            while (true)
            {
                var ctx = listener.GetContext();
                _ = Task.Run(() => ServeAsync(ctx));
            }
        }

        async Task ServeAsync(HttpListenerContext listenerCtx)
        {
            try
            {
                var ctx = new ServerContext(listenerCtx);
                if (!await HandleAsync(ctx))
                {
                    ctx.StatusCode = 404;
                    await ctx.SendTextAsync("Not Found", "text/plain");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                try
                {
                    listenerCtx.Response.StatusCode = 500;
                }
                catch (Exception) { }
            }
            finally
            {
                // The client may be gone already.
                try
                {
                    listenerCtx.Response.Close();
                }
                catch (Exception) { }
            }
        }
    }
}
