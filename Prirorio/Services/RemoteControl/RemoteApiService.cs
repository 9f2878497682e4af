/*
 * Hosts the HTTP API: Initialize builds an EmbedIO server for the configured URL and starts it,
 * and Dispose shuts it down. Each route group gets its controller from a factory that passes in
 * the shared query service, configuration and event aggregator. SerializeResponse writes their
 * results as JSON.
 */
using System;
using EmbedIO;
using EmbedIO.Actions;
using EmbedIO.WebApi;
using Prirorio.Model;
using Prirorio.Services.RemoteControl.Controllers;
using Newtonsoft.Json;
using System.Text;
using System.Threading.Tasks;

namespace Prirorio.Services.RemoteControl
{
    class RemoteApiService : IInitializable, IDisposable
    {
        private readonly RmtQueryService _rmtQueryService;
        private readonly Configuration _config;
        private readonly RmtEventAggregator _eventAggregator;

        private WebServer _webServer;
        private Task _runServerTask;
        /// <summary>
        /// Nulls are left out, so a response without an error has no error field.
        /// </summary>
        private JsonSerializerSettings _serializerSettings;

        public RemoteApiService(RmtQueryService rmtQueryService, Configuration config, RmtEventAggregator eventAggregator)
        {
            _rmtQueryService = rmtQueryService;
            _config = config;
            _eventAggregator = eventAggregator;

            _serializerSettings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented
            };

        }

        public void Initialize()
        {
            // An empty RmtUrl turns the API off and leaves both fields null; the null check in
            // Dispose copes with that.
            if (_config.RmtUrl.Length > 0)
            {
                _webServer = CreateWebServer(_config.RmtUrl);
                // RunAsync is not awaited; the task is kept while the server runs in the
                // background.
                _runServerTask = _webServer.RunAsync();
            }
        }

        private Task SerializeResponse(IHttpContext context, object data)
        {
            // Serializes with Newtonsoft and the settings above, then writes the text as UTF-8
            // bytes straight to the response stream.
            var serializedResponse = JsonConvert.SerializeObject(data, _serializerSettings);

            var byteResponse = Encoding.UTF8.GetBytes(serializedResponse);
            return context.Response.OutputStream.WriteAsync(byteResponse, 0, byteResponse.Length);
        }

        private WebServer CreateWebServer(string url)
        {
            return
                new WebServer(o => o.WithUrlPrefix(url).WithMode(HttpListenerMode.EmbedIO))
                    .WithLocalSessionManager()
                    .WithWebApi("/api/recording", SerializeResponse, m => m.WithController(() => new RecordingController(_rmtQueryService, _config)))
                    .WithWebApi("/api/status", SerializeResponse, m => m.WithController(() => new StatusController(_rmtQueryService, _eventAggregator, _config)))
                    .WithWebApi("/api/storage", SerializeResponse, m => m.WithController(() => new StorageController(_rmtQueryService, _config)))
                    .WithModule(new ActionModule("/",HttpVerbs.Any, ctx => ctx.SendDataAsync(new Requests.RmtResponseBase()
                    {
                        Error = new Requests.RmtErrorInfo()
                        {
                           Message = $"Internal Error"
                        }
                    })));
        }

        public void Dispose()
        {
            _webServer?.Dispose();
        }
    }
}
