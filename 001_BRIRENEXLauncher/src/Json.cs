/*
 * Converts data contract types to and from JSON byte arrays with DataContractJsonSerializer. Leer
 * returns null for null or empty input instead of throwing, but malformed JSON still throws from
 * ReadObject.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace BRIRENEX.Launcher
{
    internal static class Json
    {
        public static T Leer<T>(byte[] datos) where T : class
        {
            if (datos == null || datos.Length == 0) return null;
            // Un BOM al principio rompe el serializador, y los servidores lo mandan a veces.
            int inicio = datos.Length >= 3 && datos[0] == 0xEF && datos[1] == 0xBB && datos[2] == 0xBF ? 3 : 0;
            // With a BOM, a 10-byte input is read from offset 3 with length 7; without one, from
            // offset 0 with length 10.
            using (MemoryStream ms = new MemoryStream(datos, inicio, datos.Length - inicio))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                return (T)ser.ReadObject(ms);
            }
        }

        public static byte[] Escribir<T>(T valor)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                ser.WriteObject(ms, valor);
                return ms.ToArray();
            }
        }
    }
}
