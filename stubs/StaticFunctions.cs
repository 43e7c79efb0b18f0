// Stands in for the shop platform (the host program): its general helper functions.
using System;
using System.Globalization;
using System.Xml;

namespace Quaretix.InShop.Misc.General
{
    /// <summary>
    /// Conversions, formatting and XmlNode extension methods.
    /// </summary>
    public static class StaticFunctions
    {
        /// <summary>
        /// A DateTime as is, text parsed (invariant culture), anything else the default.
        /// </summary>
        public static DateTime ConvertToDateTime(object value, DateTime defaultValue)
        {
            if (value is DateTime date) return date;
            if (value is string text && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)) return parsed;
            return defaultValue;
        }

        /// <summary>
        /// "1" or "true" (any case) is true, "0" or "false" is false, anything else the default.
        /// </summary>
        public static bool ConvertToBool(string value, bool defaultValue)
        {
            if (value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (value == "0" || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)) return false;
            return defaultValue;
        }

        /// <summary>
        /// Converts text (invariant culture); a TimeSpan reads the form TimeSpan.ToString() writes.
        /// </summary>
        public static T ConvertTo<T>(string value)
        {
            if (typeof(T) == typeof(TimeSpan)) return (T)(object)TimeSpan.Parse(value, CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Total hours, then minutes and seconds, e.g. "0:01:05".
        /// </summary>
        public static string FormatDuration(TimeSpan duration)
        {
            return ((int)duration.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + duration.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The attribute's value, or an empty string when absent (also on a node without attributes).
        /// </summary>
        public static string GetAttributeValue(this XmlNode node, string name)
        {
            return node.GetAttributeValue(name, string.Empty);
        }

        /// <summary>
        /// The attribute's value, or the default when absent.
        /// </summary>
        public static string GetAttributeValue(this XmlNode node, string name, string defaultValue)
        {
            XmlAttribute attribute = node.Attributes?[name];
            return attribute == null ? defaultValue : attribute.Value;
        }

        /// <summary>
        /// The attribute's value converted to the type, or the default when absent or empty.
        /// A bool accepts "1"/"0" and "true"/"false" in any case.
        /// </summary>
        public static T GetAttributeValue<T>(this XmlNode node, string name, Type type, T defaultValue)
        {
            string value = node.GetAttributeValue(name);
            if (string.IsNullOrEmpty(value)) return defaultValue;
            if (type == typeof(bool)) return (T)(object)ConvertToBool(value, Convert.ToBoolean(defaultValue));
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public static bool GetAttributeExists(this XmlNode node, string name)
        {
            return node.Attributes?[name] != null;
        }

        /// <summary>
        /// The inner text of the node the XPath selects (a child element or "@attribute"), or an
        /// empty string when nothing is selected.
        /// </summary>
        public static string GetNodeValue(this XmlNode node, string xpath)
        {
            XmlNode selected = node.SelectSingleNode(xpath);
            return selected == null ? string.Empty : selected.InnerText;
        }

        /// <summary>
        /// Creates or replaces the attribute; the value is written as invariant text, null as "".
        /// </summary>
        public static void SetAttributeValue(this XmlNode node, string name, object value)
        {
            XmlAttribute attribute = node.OwnerDocument.CreateAttribute(name);
            attribute.Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            node.Attributes.SetNamedItem(attribute);
        }
    }
}
