// Stand-in for the maker's Seltezo.WebServer library (see Server.cs).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Seltezo.WebServer
{
    /// <summary>
    /// Each route answers its exact path and method.
    /// </summary>
    public class RouteServer : Server
    {
        readonly Dictionary<(string, string), Func<ServerContext, Task>> _routes = new Dictionary<(string, string), Func<ServerContext, Task>>();

        public void Add(string path, Func<ServerContext, Task> handler, string method)
        {
            _routes[(path, method)] = handler;
        }

        public override async Task<bool> HandleAsync(ServerContext ctx)
        {
            if (!_routes.TryGetValue((ctx.Path, ctx.Method), out var handler)) return false;
            await handler(ctx);
            return true;
        }
    }
}
