// Stand-in for the maker's core library (namespace TaldaLix.Core): the JSON converters that bind
// interface types, with only the members this library calls.
using Castle.DynamicProxy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TaldaLix.Core
{
    /// <summary>
    /// Reads JSON into a proxy that implements T and holds the JSON's property values, so no class
    /// implementing T needs to be loaded.
    /// </summary>
    public class JsonInterfaceConverter<T> : JsonConverter
    {
        private static readonly ProxyGenerator generator = new ProxyGenerator();

        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => objectType == typeof(T);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var json = JObject.Load(reader);
            var values = new Dictionary<string, object>();
            foreach (var property in JsonProxyConverter.InterfaceProperties(typeof(T)))
            {
                var token = json.GetValue(property.Name, StringComparison.OrdinalIgnoreCase);
                if (token != null) values[property.Name] = token.ToObject(property.PropertyType, serializer);
            }
            return generator.CreateInterfaceProxyWithoutTarget(typeof(T), new PropertyBagInterceptor(values));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();

        private class PropertyBagInterceptor : IInterceptor
        {
            private readonly Dictionary<string, object> values;

            public PropertyBagInterceptor(Dictionary<string, object> values) => this.values = values;

            public void Intercept(IInvocation invocation)
            {
                var name = invocation.Method.Name;
                if (name.StartsWith("set_"))
                {
                    values[name.Substring(4)] = invocation.Arguments[0];
                }
                else if (name.StartsWith("get_") && values.TryGetValue(name.Substring(4), out var value))
                {
                    invocation.ReturnValue = value;
                }
                else if (invocation.Method.ReturnType.IsValueType && invocation.Method.ReturnType != typeof(void))
                {
                    invocation.ReturnValue = Activator.CreateInstance(invocation.Method.ReturnType);
                }
            }
        }
    }

    /// <summary>
    /// Writes a proxy made by JsonInterfaceConverter as the JSON of its interfaces' properties.
    /// </summary>
    public class JsonProxyConverter : JsonConverter
    {
        public override bool CanRead => false;

        public override bool CanConvert(Type objectType) => typeof(IProxyTargetAccessor).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) => throw new NotSupportedException();

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var json = new JObject();
            // GetInterfaces already holds every inherited interface, so each is visited once.
            var properties = value.GetType().GetInterfaces().Where(i => i != typeof(IProxyTargetAccessor)).SelectMany(i => i.GetProperties());
            foreach (var property in properties.Where(p => p.GetIndexParameters().Length == 0 && json[p.Name] == null))
            {
                var propertyValue = property.GetValue(value);
                json[property.Name] = propertyValue == null ? JValue.CreateNull() : JToken.FromObject(propertyValue, serializer);
            }
            json.WriteTo(writer);
        }

        internal static IEnumerable<PropertyInfo> InterfaceProperties(Type type) =>
            new[] { type }.Concat(type.GetInterfaces()).SelectMany(t => t.GetProperties()).Where(p => p.GetIndexParameters().Length == 0);
    }
}
