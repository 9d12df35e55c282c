// Stand-in for the Utils library's config reader, which did not come with this program.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Utils
{
    public static class Util
    {
        /// <summary>
        /// Reads config.json from the working directory, a JSON object of string values. Every key
        /// the file lacks, and all of them when there is no file, comes from the defaults.
        /// </summary>
        public static Dictionary<string, string> ReadConfig(Dictionary<string, string> defaults)
        {
            var config = File.Exists("config.json")
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText("config.json"))
                : new Dictionary<string, string>();
            foreach (var pair in defaults)
            {
                config.TryAdd(pair.Key, pair.Value);
            }
            return config;
        }
    }
}
