// Stand-in for EmbedIO's ActionModule, which no package registry here serves: only the members the
// remote-control API calls, written from those callers.
using System;
using System.Threading.Tasks;

namespace EmbedIO.Actions
{
    /// <summary>Runs one handler for every request under its base route, 405 for another verb.</summary>
    public sealed class ActionModule : WebModuleBase
    {
        private readonly HttpVerbs _verb;
        private readonly Func<IHttpContext, Task> _handler;

        public ActionModule(string baseRoute, HttpVerbs verb, Func<IHttpContext, Task> handler) : base(baseRoute)
        {
            _verb = verb;
            _handler = handler;
        }

        internal override Task HandleAsync(HttpContext context, string path) => context.Accepts(_verb) ? _handler(context) : context.SendStatusAsync(405);
    }
}
