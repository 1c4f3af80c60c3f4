/*
 * Turns any object into JSON text with Newtonsoft.Json, indented or on one line.
 */
using Newtonsoft.Json;

namespace PriceChecker1CServer.Code
{
    public static class JSON
    {
        public static string Serialize(object value, bool indented)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
        }
    }
}
