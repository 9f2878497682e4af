// Stand-in for EmbedIO's RouteAttribute, which no package registry here serves: only the members the
// remote-control controllers use, written from those callers.
using System;

namespace EmbedIO.Routing
{
    /// <summary>Binds a controller method to a verb and a literal path under its module's base route.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RouteAttribute : Attribute
    {
        public RouteAttribute(HttpVerbs verb, string route)
        {
            Verb = verb;
            Route = route;
        }

        internal HttpVerbs Verb { get; }
        internal string Route { get; }
    }
}
