using Newtonsoft.Json;

namespace LanriRa.Models.DBFunc
{
    /// <summary>
    /// Newtonsoft.Json conversion for T, both as static and as instance methods with the same
    /// behaviour.
    /// </summary>
    public class JasonModels<T> where T : class
    {
        public static string toJason(T obj)
        {
            string mySt = "";
            mySt = JsonConvert.SerializeObject(obj);
            return mySt;
        }
        /// <summary>
        /// Returns null when the text is the JSON literal null.
        /// </summary>
        public static T toModel(string obj)
        {
            T mySt = default(T);
            mySt = JsonConvert.DeserializeObject<T>(obj);
            return mySt;
        }
        public string toJasonI(T obj)
        {
            string mySt = "";
            mySt = JsonConvert.SerializeObject(obj);
            return mySt;
        }
        public T toModelI(string obj)
        {
            T mySt = default(T);
            mySt = JsonConvert.DeserializeObject<T>(obj);
            return mySt;
        }
    }
}
