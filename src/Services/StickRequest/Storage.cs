/*
 * Holds named string values and renders them either as one Cookie header value or into text
 * containing {{name}} placeholders. Setting a name again replaces its value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalroBex.Services.StickRequest
{
    public class Storage
    {
        private readonly Dictionary<string, string> _values = new();
        public bool HasValues => _values.Count > 0;
        public void Set(string key, string value) => _values[key] = value;
        public string Get(string key) => _values.TryGetValue(key, out var val) ? val : null;
        /// <summary>
        /// Each pair is written as "name=value; " and the trailing separator is trimmed. Example:
        /// a=1 and b=2 give "a=1; b=2". With no values the result is an empty string.
        /// </summary>
        public string BuildCookieHeader()
        {
            var sb = new StringBuilder();
            foreach (var kv in _values)
            {
                sb.Append($"{kv.Key}={kv.Value}; ");
            }
            return sb.ToString().TrimEnd(' ', ';');
        }
        /// <summary>
        /// Placeholders with no stored value stay as written. Null or empty input is returned
        /// unchanged.
        /// </summary>
        public string ReplacePlaceholders(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            foreach (var kv in _values)
            {
                input = input.Replace("{{" + kv.Key + "}}", kv.Value);
            }
            return input;
        }
    }
}
