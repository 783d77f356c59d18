/*
 * Wraps Json.NET to turn a T into a JSON string and back. The static and instance pairs behave
 * identically; CRUDdb subclasses inherit the instance pair.
 */
using Newtonsoft.Json;

namespace LanriRa.Models.DBFunc
{
    public class JasonModels<T> where T : class
    {
        public static string toJason(T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
        /// <summary>
        /// Throws JsonReaderException on malformed JSON; the text "null" yields null.
        /// </summary>
        public static T toModel(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        public string toJasonI(T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
        public T toModelI(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
