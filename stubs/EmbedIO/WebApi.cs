// Stand-in for EmbedIO's Web API (controllers, their module and parameter attributes), which no
// package registry here serves: only the members the remote-control API calls, written from those callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using EmbedIO.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace EmbedIO.WebApi
{
    /// <summary>Writes a controller method's result to the response.</summary>
    public delegate Task ResponseSerializerCallback(IHttpContext context, object data);

    public abstract class WebApiController
    {
    }

    /// <summary>The parameter is read from the JSON request body (an empty body gives null).</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class JsonDataAttribute : Attribute
    {
    }

    /// <summary>The parameter is read from the query field of the same name (absent gives the default).
    /// The stand-in reads every parameter without [JsonData] so.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class QueryFieldAttribute : Attribute
    {
    }

    /// <summary>Calls the controller method whose [Route] matches the path and verb: 404 for no such
    /// path, 405 for another verb, 400 for an unreadable body or query field, 500 if the method throws.</summary>
    public sealed class WebApiModule : WebModuleBase
    {
        /// <summary>Newtonsoft settings that read the key names of Swan's [JsonProperty] too.</summary>
        internal static readonly JsonSerializerSettings Json = new JsonSerializerSettings { ContractResolver = new SwanNamesResolver() };
        private readonly ResponseSerializerCallback _serializer;
        private readonly List<(string Path, HttpVerbs Verb, MethodInfo Method, Func<object> Factory)> _routes = new List<(string, HttpVerbs, MethodInfo, Func<object>)>();

        internal WebApiModule(string baseRoute, ResponseSerializerCallback serializer) : base(baseRoute) => _serializer = serializer;

        /// <summary>The factory builds a new controller for each request.</summary>
        public WebApiModule WithController<TController>(Func<TController> factory) where TController : WebApiController
        {
            foreach (var method in typeof(TController).GetMethods())
            foreach (var route in method.GetCustomAttributes<RouteAttribute>())
                _routes.Add((WebServer.NormalizePath(BaseRoute + "/" + route.Route), route.Verb, method, () => factory()));
            return this;
        }

        internal override async Task HandleAsync(HttpContext context, string path)
        {
            var onPath = _routes.Where(r => r.Path == path).ToList();
            var route = onPath.FirstOrDefault(r => context.Accepts(r.Verb));
            if (route.Method == null)
            {
                await context.SendStatusAsync(onPath.Count == 0 ? 404 : 405).ConfigureAwait(false);
                return;
            }

            object[] args;
            try
            {
                args = route.Method.GetParameters().Select(p => Bind(context, p)).ToArray();
            }
            catch (Exception)
            {
                await context.SendStatusAsync(400).ConfigureAwait(false);
                return;
            }

            object result;
            try
            {
                var task = (Task)route.Method.Invoke(route.Factory(), args);
                await task.ConfigureAwait(false);
                result = route.Method.ReturnType.GetProperty(nameof(Task<object>.Result)).GetValue(task);
            }
            catch (Exception)
            {
                await context.SendStatusAsync(500).ConfigureAwait(false);
                return;
            }
            await _serializer(context, result).ConfigureAwait(false);
        }

        private static object Bind(HttpContext context, ParameterInfo parameter)
        {
            var type = parameter.ParameterType;
            if (parameter.IsDefined(typeof(JsonDataAttribute)))
            {
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    return JsonConvert.DeserializeObject(reader.ReadToEnd(), type, Json);
            }

            var value = context.Request.QueryString[parameter.Name];
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }

        private sealed class SwanNamesResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                var name = (Swan.Formatters.JsonPropertyAttribute)Attribute.GetCustomAttribute(member, typeof(Swan.Formatters.JsonPropertyAttribute));
                if (name != null)
                    property.PropertyName = name.PropertyName;
                return property;
            }
        }
    }
}
