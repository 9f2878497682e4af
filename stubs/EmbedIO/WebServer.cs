// Stand-in for EmbedIO's web server, which no package registry here serves: only the members the
// remote-control API calls, written from those callers, serving through System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using EmbedIO.WebApi;
using Newtonsoft.Json;

namespace EmbedIO
{
    public enum HttpVerbs
    {
        Any,
        Get,
        Post
    }

    public enum HttpListenerMode
    {
        /// <summary>The stand-in always serves through System.Net.HttpListener.</summary>
        EmbedIO
    }

    public interface IHttpContext
    {
        HttpListenerResponse Response { get; }
    }

    public static class HttpContextExtensions
    {
        /// <summary>Sends the data as JSON, written as the Web API modules read request bodies.</summary>
        public static Task SendDataAsync(this IHttpContext context, object data)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data, WebApiModule.Json));
            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.OutputStream.WriteAsync(body, 0, body.Length);
        }
    }

    internal sealed class HttpContext : IHttpContext
    {
        private readonly HttpListenerContext _context;

        public HttpContext(HttpListenerContext context) => _context = context;

        public HttpListenerRequest Request => _context.Request;
        public HttpListenerResponse Response => _context.Response;
        public HttpVerbs? Verb => Enum.TryParse(Request.HttpMethod, true, out HttpVerbs v) && v != HttpVerbs.Any ? v : (HttpVerbs?)null;

        public bool Accepts(HttpVerbs verb) => verb == HttpVerbs.Any || verb == Verb;

        public Task SendStatusAsync(int code)
        {
            Response.StatusCode = code;
            var body = Encoding.UTF8.GetBytes($"{code} {Response.StatusDescription}");
            Response.ContentType = "text/plain; charset=utf-8";
            return Response.OutputStream.WriteAsync(body, 0, body.Length);
        }
    }

    public sealed class WebServerOptions
    {
        internal string UrlPrefix { get; private set; }

        public WebServerOptions WithUrlPrefix(string urlPrefix)
        {
            UrlPrefix = urlPrefix;
            return this;
        }

        public WebServerOptions WithMode(HttpListenerMode mode) => this;
    }

    /// <summary>A module answers every request whose path lies under its base route.</summary>
    public abstract class WebModuleBase
    {
        protected WebModuleBase(string baseRoute) => BaseRoute = WebServer.NormalizePath(baseRoute);

        internal string BaseRoute { get; }

        internal bool Matches(string path) => BaseRoute == "/" || path == BaseRoute || path.StartsWith(BaseRoute + "/", StringComparison.Ordinal);

        internal abstract Task HandleAsync(HttpContext context, string path);
    }

    /// <summary>Hands each request to the first module whose base route holds its path, 404 if none.</summary>
    public sealed class WebServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<WebModuleBase> _modules = new List<WebModuleBase>();
        private readonly WebServerOptions _options = new WebServerOptions();
        private volatile bool _disposed;

        public WebServer(Action<WebServerOptions> configure) => configure(_options);

        /// <summary>Nothing in the program reads sessions, so the stand-in keeps none.</summary>
        public WebServer WithLocalSessionManager() => this;

        public WebServer WithModule(WebModuleBase module)
        {
            _modules.Add(module);
            return this;
        }

        public WebServer WithWebApi(string baseRoute, ResponseSerializerCallback serializer, Action<WebApiModule> configure)
        {
            var module = new WebApiModule(baseRoute, serializer);
            configure(module);
            return WithModule(module);
        }

        /// <summary>Serves until disposed; fails if the prefix is invalid or cannot be bound.</summary>
        public async Task RunAsync()
        {
            _listener.Prefixes.Add(_options.UrlPrefix);
            _listener.Start();
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (_disposed)
                {
                    return;
                }
                _ = Task.Run(() => HandleAsync(new HttpContext(context)));
            }
        }

        private async Task HandleAsync(HttpContext context)
        {
            try
            {
                var path = NormalizePath(context.Request.Url.AbsolutePath);
                var module = _modules.FirstOrDefault(m => m.Matches(path));
                if (module == null)
                    await context.SendStatusAsync(404).ConfigureAwait(false);
                else
                    await module.HandleAsync(context, path).ConfigureAwait(false);
            }
            catch
            {
                // The status line may already be sent; the client sees the connection end.
            }
            finally
            {
                try { context.Response.Close(); } catch { }
            }
        }

        /// <summary>Drops empty segments, so trailing and repeated slashes do not count.</summary>
        internal static string NormalizePath(string path) => "/" + string.Join("/", path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));

        public void Dispose()
        {
            _disposed = true;
            _listener.Close();
        }
    }
}
