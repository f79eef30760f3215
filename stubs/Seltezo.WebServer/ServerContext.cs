// Stand-in for the maker's Seltezo.WebServer library (see Server.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Seltezo.WebServer
{
    /// <summary>
    /// Names that may each have several values.
    /// </summary>
    public class MultiValueDictionary : Dictionary<string, List<string>>
    {
        public MultiValueDictionary(IEqualityComparer<string> comparer) : base(comparer) { }

        public void Add(string name, string value)
        {
            if (!TryGetValue(name, out var values))
            {
                this[name] = values = new List<string>();
            }
            values.Add(value);
        }

        public bool TryGetFirst(string name, out string value)
        {
            value = TryGetValue(name, out var values) && values.Count > 0 ? values[0] : null;
            return value != null;
        }
    }

    /// <summary>
    /// One request and its response.
    /// </summary>
    public class ServerContext
    {
        readonly HttpListenerContext _ctx;

        public ServerContext(HttpListenerContext ctx)
        {
            _ctx = ctx;
            Method = ctx.Request.HttpMethod;
            Path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            AddAll(QueryParams, HttpUtility.ParseQueryString(ctx.Request.Url.Query));
            AddAll(RequestHeaders, ctx.Request.Headers);
        }

        static void AddAll(MultiValueDictionary to, System.Collections.Specialized.NameValueCollection from)
        {
            foreach (string name in from)
            {
                if (name == null) continue;
                foreach (var value in from.GetValues(name))
                {
                    to.Add(name, value);
                }
            }
        }

        public string Method { get; }
        /// <summary>
        /// The request path, unescaped.
        /// </summary>
        public string Path { get; }
        public MultiValueDictionary QueryParams { get; } = new MultiValueDictionary(StringComparer.Ordinal);
        public MultiValueDictionary RequestHeaders { get; } = new MultiValueDictionary(StringComparer.OrdinalIgnoreCase);
        public Stream RequestStream => _ctx.Request.InputStream;

        public int StatusCode { get => _ctx.Response.StatusCode; set => _ctx.Response.StatusCode = value; }
        public WebHeaderCollection ResponseHeaders => _ctx.Response.Headers;
        public long ContentLength { set => _ctx.Response.ContentLength64 = value; }
        public Stream ResponseStream => _ctx.Response.OutputStream;

        /// <summary>
        /// Adds the fields of a form (application/x-www-form-urlencoded) body to QueryParams.
        /// </summary>
        public void ParseBody()
        {
            if (_ctx.Request.ContentType == null || !_ctx.Request.ContentType.StartsWith("application/x-www-form-urlencoded")) return;
            using (var reader = new StreamReader(RequestStream, Encoding.UTF8))
            {
                AddAll(QueryParams, HttpUtility.ParseQueryString(reader.ReadToEnd()));
            }
        }

        public async Task SendBytesAsync(byte[] data, string contentType)
        {
            _ctx.Response.ContentType = contentType;
            ContentLength = data.Length;
            await ResponseStream.WriteAsync(data, 0, data.Length);
        }

        public Task SendTextAsync(string text, string contentType) => SendBytesAsync(Encoding.UTF8.GetBytes(text), contentType);

        public Task SendJsonAsync(object value) => SendTextAsync(JsonConvert.SerializeObject(value), "application/json");

        public async Task<T> ReadJsonAsync<T>()
        {
            using (var reader = new StreamReader(RequestStream, Encoding.UTF8))
            {
                return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync());
            }
        }

        public Task SendRedirectAsync(string url)
        {
            _ctx.Response.Redirect(url);
            return Task.CompletedTask;
        }
    }
}
