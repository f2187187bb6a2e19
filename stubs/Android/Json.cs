// Stand-in for System.Json (Mono's class library on Android): JsonValue over System.Text.Json.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace System.Json
{
    public abstract class JsonValue
    {
        public virtual int Count => throw new InvalidOperationException();
        public virtual JsonValue this[int index] => throw new InvalidOperationException();
        public virtual JsonValue this[string key] => throw new InvalidOperationException();

        public static JsonValue Parse(string jsonString)
        {
            using (var doc = JsonDocument.Parse(jsonString)) return From(doc.RootElement);
        }

        static JsonValue From(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object: return new JsonObject(e.EnumerateObject().ToDictionary(p => p.Name, p => From(p.Value)));
                case JsonValueKind.Array: return new JsonArray(e.EnumerateArray().Select(From).ToList());
                case JsonValueKind.String: return new JsonPrimitive(e.GetString());
                case JsonValueKind.Number: return new JsonPrimitive(e.TryGetInt64(out long l) ? (object)l : e.GetDouble());
                case JsonValueKind.True: return new JsonPrimitive(true);
                case JsonValueKind.False: return new JsonPrimitive(false);
                default: return null;
            }
        }

        public static implicit operator string(JsonValue value) => value == null ? null : (string)((JsonPrimitive)value).Value;
        public static implicit operator int(JsonValue value) => Convert.ToInt32(((JsonPrimitive)value).Value, NumberFormatInfo.InvariantInfo);
    }

    public class JsonPrimitive : JsonValue
    {
        internal readonly object Value;
        internal JsonPrimitive(object value) { Value = value; }
    }

    /// <summary>
    /// JsonObject and JsonArray here are read-only, with only Count and a getter indexer, unlike
    /// System.Json, where both can be changed (Add, Remove, indexer setters) and enumerated.
    /// </summary>
    public class JsonObject : JsonValue
    {
        readonly Dictionary<string, JsonValue> map;
        internal JsonObject(Dictionary<string, JsonValue> map) { this.map = map; }
        public override int Count => map.Count;
        public override JsonValue this[string key] => map[key];
    }

    public class JsonArray : JsonValue
    {
        readonly List<JsonValue> list;
        internal JsonArray(List<JsonValue> list) { this.list = list; }
        public override int Count => list.Count;
        public override JsonValue this[int index] => list[index];
    }
}
