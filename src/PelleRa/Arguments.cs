using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CommandLine.Utility
{
    /// <summary>
    /// Parses -KEY=value, -KEY:value, /KEY=value and --KEY value arguments (quotes around a value are stripped;
    /// a key without a value is a flag set to "true"). Keys are not case-sensitive; OrigArgs keeps the raw arguments.
    /// </summary>
    public class Arguments
    {
        private static readonly Regex sKeyValue = new Regex(@"^(?:--|-|/)([^=:]+)(?:[=:](.*))?$", RegexOptions.Singleline);
        private readonly Dictionary<string, string> m_params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string[] OrigArgs { get; private set; }

        public Arguments(string[] args)
        {
            OrigArgs = args;

            string keyWithoutValue = null;
            foreach (string arg in args)
            {
                Match m = sKeyValue.Match(StripQuotes(arg));
                if (!m.Success)
                {
                    // a plain value belongs to the key before it (--KEY value)
                    if (keyWithoutValue != null)
                        m_params[keyWithoutValue] = StripQuotes(arg);
                    keyWithoutValue = null;
                    continue;
                }

                keyWithoutValue = null;
                string key = m.Groups[1].Value;
                if (m.Groups[2].Success)
                    m_params[key] = StripQuotes(m.Groups[2].Value);
                else
                {
                    m_params[key] = "true";
                    keyWithoutValue = key;
                }
            }
        }

        private static string StripQuotes(string text)
        {
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                return text.Substring(1, text.Length - 2);
            return text;
        }

        public string this[string key]
        {
            get
            {
                string val;
                return m_params.TryGetValue(key, out val) ? val : null;
            }
        }

        public bool Contains(string key)
        {
            return m_params.ContainsKey(key);
        }
    }
}
