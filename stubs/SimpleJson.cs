// Stand-in for the SimpleJson library, which no package registry here serves. It holds only the
// members that Vallero calls and hands the parsing and writing on to the framework's
// JavaScriptSerializer (System.Web.Extensions).
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace SimpleJson
{
    /// <summary>
    /// A JSON object: its members by name.
    /// </summary>
    public class JsonObject : Dictionary<string, object>
    {
    }

    public static class SimpleJson
    {
        private static readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Parses JSON text: an object comes back as a JsonObject, an array as a List of objects,
        /// and a number, string, true, false or null as itself.
        /// </summary>
        public static object DeserializeObject(string json)
        {
            return Wrap(serializer.DeserializeObject(json));
        }

        public static T DeserializeObject<T>(string json)
        {
            return serializer.Deserialize<T>(json);
        }

        public static string SerializeObject(object value)
        {
            return serializer.Serialize(value);
        }

        private static object Wrap(object value)
        {
            if (value is IDictionary<string, object> members)
            {
                JsonObject obj = new JsonObject();
                foreach (KeyValuePair<string, object> member in members)
                {
                    obj[member.Key] = Wrap(member.Value);
                }
                return obj;
            }
            if (value is object[] items)
            {
                List<object> list = new List<object>();
                foreach (object item in items)
                {
                    list.Add(Wrap(item));
                }
                return list;
            }
            return value;
        }
    }
}
