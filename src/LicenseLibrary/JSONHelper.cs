namespace LicenseLibrary
{
    using System;
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.Text;

    /// <summary>
    /// Serializes objects to and from JSON.
    /// </summary>
    public class JSONHelper
    {
        /// <summary>
        /// Serializes the specified obj.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        public static string Serialize<T>(T obj)
        {
            string retVal = "";
            // Uses the runtime type, not T, so a derived instance is written with its own members.
            // A null obj throws NullReferenceException.
            DataContractJsonSerializer ser = new DataContractJsonSerializer(obj.GetType());
            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, obj);
                retVal = Encoding.UTF8.GetString(ms.ToArray());
                ms.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Deserializes the specified JSON.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json">The JSON.</param>
        /// <returns></returns>
        public static T Deserialize<T>(string json)
        {
            // T needs a public parameterless constructor. The instance is only used for its type
            // and is then replaced by the deserialized object.
            T obj = Activator.CreateInstance<T>();
            // Bytes are UTF-16. The JSON reader detects the encoding from the bytes, so this input
            // and the UTF-8 output of Serialize both load.
            using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
                obj = (T)serializer.ReadObject(ms);
                ms.Close();
            }
            return obj;
        }
    }
}
