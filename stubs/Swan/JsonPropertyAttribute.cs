// Stand-in for Swan.Formatters.JsonPropertyAttribute (Unosquare Swan), which no package registry here
// serves: only the member the request classes use, written from those callers. The EmbedIO stand-in
// reads the name when it binds a [JsonData] body.
using System;

namespace Swan.Formatters
{
    /// <summary>Names the JSON key of a property.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class JsonPropertyAttribute : Attribute
    {
        public JsonPropertyAttribute(string propertyName) => PropertyName = propertyName;

        public string PropertyName { get; }
    }
}
