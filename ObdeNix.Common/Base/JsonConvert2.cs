/*
 * Serializes objects to JSON through Newtonsoft with its default settings.
 */
using Newtonsoft.Json;

namespace ObdeNix.Common.Base
{
    public class JsonConvert2
    {
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
