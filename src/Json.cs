/*
 * Thin wrappers over JavaScriptSerializer, plus lenient readers that pull typed values out of a
 * parsed object. When a key is missing or holds the wrong type, they give null, a default, false
 * or an empty list instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace AeroGrab {
    // JSON for the page's messages and the tools' output: objects are Dictionary<string, object>,
    // arrays ArrayList.
    static class Json {
        static JavaScriptSerializer Serializer() {
            // A new serializer is made on each call, and its length limit is raised so that large
            // tool output isn't rejected.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static Dictionary<string, object> Read(string text) {
            return Serializer().Deserialize<Dictionary<string, object>>(text);
        }

        public static string Write(object value) {
            return Serializer().Serialize(value);
        }

        public static string Str(IDictionary<string, object> m, string key) {
            object v;
            if (m == null || !m.TryGetValue(key, out v) || v == null) return null;
            return v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // A number, or a numeric string as ffprobe writes them; anything else gives def.
        public static double Num(IDictionary<string, object> m, string key, double def) {
            object v;
            if (m == null || !m.TryGetValue(key, out v) || v == null || v is bool) return def;
            if (v is string) {
                double d;
                return double.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
            }
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return def; }
        }

        public static bool Bool(IDictionary<string, object> m, string key) {
            object v;
            // Only a real JSON true counts; the string "true" or the number 1 gives false.
            return m != null && m.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        public static List<string> StrList(IDictionary<string, object> m, string key) {
            object v;
            var list = new List<string>();
            // A string is itself IEnumerable, so it is excluded; null items are dropped, so [1,
            // "a", null] gives ["1", "a"].
            if (m != null && m.TryGetValue(key, out v) && v is IEnumerable && !(v is string))
                list.AddRange(((IEnumerable)v).Cast<object>().Where(x => x != null).Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
            return list;
        }
    }
}
