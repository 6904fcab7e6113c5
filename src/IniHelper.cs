using System;
using System.IO;

namespace CommonData.Goldminer
{
    /// <summary>
    /// Reads ini files in managed code. Section and key names match without regard to case.
    /// </summary>
    public class IniHelper
    {
        private readonly string m_path;

        public IniHelper(string path)
        {
            m_path = path;
        }

        /// <summary>
        /// Gives string.Empty when the file, the section or the key is missing.
        /// </summary>
        public string ReadValue(string section, string key)
        {
            if (!File.Exists(m_path))
            {
                return string.Empty;
            }

            string current = null;
            foreach (string raw in File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int index = line.IndexOf('=');
                if (index > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, index).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(index + 1);
                }
            }
            return string.Empty;
        }
    }
}
