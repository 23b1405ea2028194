// Stand-in for the SimpleJSON library: a JSON tree whose parsing and writing is handed on to Newtonsoft.Json.
// A missing key reads as a null string with no side effect; assigning through it creates it.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public class JSONNode
    {
        internal JToken token;

        internal static JSONNode Wrap(JToken token)
        {
            return token is JObject ? new JSONClass((JObject)token) : new JSONNode { token = token };
        }

        public virtual JSONNode this[string aKey]
        {
            get
            {
                JToken child = null;
                if (aKey != null && token is JObject obj && obj.TryGetValue(aKey, out child)) return Wrap(child);
                // A missing key gives a JSONLazyCreator, which is not == null in this stub, unlike
                // SimpleJSON, whose lazy creator compares equal to null; here only the conversion
                // to string reads as null.
                return new JSONLazyCreator(this, aKey);
            }
            set
            {
                if (!(token is JObject obj)) return;
                obj[aKey] = value == null || value.token == null ? JValue.CreateNull() : value.token;
            }
        }

        public virtual JSONNode Remove(string aKey)
        {
            JToken removed = null;
            if (aKey != null && token is JObject obj && obj.TryGetValue(aKey, out removed))
            {
                obj.Remove(aKey);
                return Wrap(removed);
            }
            return null;
        }

        public override string ToString()
        {
            return token == null ? "" : token.ToString(Formatting.None);
        }

        public static implicit operator string(JSONNode d)
        {
            if (d == null || d.token == null || d.token.Type == JTokenType.Null) return null;
            return d.token is JValue value ? value.ToString() : "";
        }

        public static implicit operator JSONNode(string s)
        {
            return new JSONNode { token = new JValue(s) };
        }
    }

    public class JSONClass : JSONNode
    {
        public JSONClass() : this(new JObject()) { }

        internal JSONClass(JObject obj) { token = obj; }
    }

    // Stands where a key is missing: reads as null; the first assignment through it attaches a new object.
    class JSONLazyCreator : JSONNode
    {
        readonly JSONNode parent;
        readonly string key;

        public JSONLazyCreator(JSONNode parent, string key)
        {
            this.parent = parent;
            this.key = key;
        }

        public override JSONNode this[string aKey]
        {
            get { return new JSONLazyCreator(this, aKey); }
            set
            {
                JSONClass created = new JSONClass();
                created[aKey] = value;
                parent[key] = created;
            }
        }
    }

    public static class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            return string.IsNullOrEmpty(aJSON) ? null : JSONNode.Wrap(JToken.Parse(aJSON));
        }
    }
}
