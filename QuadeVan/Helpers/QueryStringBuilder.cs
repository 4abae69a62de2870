using System;
using System.Collections;
using System.Reflection;
using System.Text;

namespace QuadeVan.Helpers
{
    /// <summary>
    /// Builds a urlencoded form body from the public properties of an object, in the order they
    /// are declared. A dictionary property becomes bracketed fields, e.g. param = { serial: "A1" }
    /// gives "param[serial]=A1". Names and values are escaped, the brackets are kept as they
    /// are, and a null value is sent as empty.
    /// </summary>
    public static class QueryStringBuilder
    {
        public static String BuildQueryString(object data, String separator)
        {
            StringBuilder sb = new StringBuilder();
            foreach (PropertyInfo property in data.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                AppendField(sb, Uri.EscapeDataString(property.Name), property.GetValue(data), separator);
            }
            return sb.ToString();
        }

        private static void AppendField(StringBuilder sb, String name, object value, String separator)
        {
            if (value is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    AppendField(sb, name + "[" + Uri.EscapeDataString(Convert.ToString(entry.Key)) + "]", entry.Value, separator);
                }
            }
            else
            {
                if (sb.Length > 0)
                {
                    sb.Append(separator);
                }
                sb.Append(name).Append('=').Append(Uri.EscapeDataString(Convert.ToString(value) ?? ""));
            }
        }
    }
}
