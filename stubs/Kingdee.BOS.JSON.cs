// Stand-in for the host platform's JSON types (Kingdee.BOS.JSON), handing on to Newtonsoft.Json. Not the host's code.
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Kingdee.BOS.JSON
{
    [Serializable]
    public class JSONObject : Dictionary<string, object>
    {
        public JSONObject() : base(StringComparer.Ordinal)
        {
        }

        protected JSONObject(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        /// <summary>Sets value to the entry converted to T, or to defaultValue when there is none.</summary>
        public bool TryGetValue<T>(string key, T defaultValue, ref T value)
        {
            if (TryGetValue(key, out var raw) && raw != null)
            {
                try
                {
                    value = raw is T t ? t : (T)Convert.ChangeType(raw, typeof(T));
                    return true;
                }
                catch (Exception)
                {
                }
            }
            value = defaultValue;
            return false;
        }

        internal static object FromToken(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    var result = new JSONObject();
                    foreach (var property in obj.Properties()) result[property.Name] = FromToken(property.Value);
                    return result;
                case JArray array:
                    var list = new JSONArray();
                    foreach (var item in array) list.Add(FromToken(item));
                    return list;
                case JValue value:
                    return value.Value;
                default:
                    return null;
            }
        }
    }

    [Serializable]
    public class JSONArray : List<object>
    {
        public JSONArray()
        {
        }

        public JSONArray(string json)
        {
            foreach (var item in JArray.Parse(json)) Add(JSONObject.FromToken(item));
        }
    }

    public static class KDObjectConverter
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new PrivateSetterResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        public static string SerializeObject(object value) => JsonConvert.SerializeObject(value, Settings);

        public static T DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        /// <summary>Writes properties with private setters too.</summary>
        private class PrivateSetterResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (!property.Writable && member is PropertyInfo info && info.GetSetMethod(true) != null)
                {
                    property.Writable = true;
                }
                return property;
            }
        }
    }
}
