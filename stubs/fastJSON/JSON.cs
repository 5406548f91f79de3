// Stand-in for the fastJSON serializer class fastJSON.JSON, which the back end calls but which no
// package registry serves. It is compiled into the back end beside src/fastJSON (see
// src/dalsaTra.csproj) and holds only the members the back end calls: JSON.Instance, ToJSON and
// ToObject. The serializing and parsing are handed to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace fastJSON
{
    public sealed class JSON
    {
        /// <summary>
        /// The shared serializer that callers use as fastJSON.JSON.Instance.
        /// </summary>
        public static readonly JSON Instance = new JSON();

        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            FloatParseHandling = FloatParseHandling.Decimal,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        private JSON()
        {
        }

        /// <summary>
        /// Serializes obj to JSON text. A DataSet becomes an object of tables, a DataTable an
        /// array of row objects, a dictionary an object, and DBNull values become null.
        /// </summary>
        public string ToJSON(object obj)
        {
            return JsonConvert.SerializeObject(obj, settings);
        }

        /// <summary>
        /// Parses json into type. For object, Dictionary&lt;string, object&gt; and List&lt;object&gt;
        /// the result is built from plain values: JSON objects become Dictionary&lt;string, object&gt;,
        /// arrays become List&lt;object&gt;, and numbers, strings, booleans, dates and null keep their
        /// value. Any other type is deserialized directly.
        /// </summary>
        public object ToObject(string json, Type type)
        {
            if (type == typeof(object) || type == typeof(Dictionary<string, object>) || type == typeof(List<object>))
            {
                JToken token;
                using (JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(json)))
                {
                    reader.FloatParseHandling = settings.FloatParseHandling;
                    token = JToken.ReadFrom(reader);
                }
                object result = ToPlain(token);
                if (type != typeof(object) && (result == null || !type.IsInstanceOfType(result)))
                    throw new JsonSerializationException("JSON text is not a " + (type == typeof(List<object>) ? "array" : "object") + ".");
                return result;
            }
            return JsonConvert.DeserializeObject(json, type, settings);
        }

        private static object ToPlain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    foreach (JProperty p in ((JObject)token).Properties())
                        d[p.Name] = ToPlain(p.Value);
                    return d;
                case JTokenType.Array:
                    List<object> l = new List<object>();
                    foreach (JToken t in (JArray)token)
                        l.Add(ToPlain(t));
                    return l;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
