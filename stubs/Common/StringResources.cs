// Stand-in for the shared common library: the program's texts, read from the strings resource.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ObdeNix.Common.Internationalization
{
    public static class StringResources
    {
        private static Dictionary<string, string> _strings;

        /// <summary>The text for the key, or the key itself when it is unknown.</summary>
        public static string Find(string key)
        {
            if (_strings == null)
            {
                using (var reader = new StreamReader(typeof(StringResources).Assembly.GetManifestResourceStream("strings.json")))
                {
                    _strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                }
            }
            string text;
            return _strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
