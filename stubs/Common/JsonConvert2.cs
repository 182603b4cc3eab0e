// Stand-in for the shared common library: its JSON helper, handing on to Newtonsoft.Json.
using Newtonsoft.Json;

namespace ObdeNix.Common.Base
{
    public static class JsonConvert2
    {
        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
