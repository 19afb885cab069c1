/*
 * Converts between JSON bytes and DataContract-annotated objects: Leer turns a byte array into a T
 * and returns null for null or empty input, and Escribir serializes a value into a new byte array.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace BRIRENEX.Launcher
{
    /// <summary>Lectura y escritura de JSON con DataContracts.</summary>
    internal static class Json
    {
        public static T Leer<T>(byte[] datos) where T : class
        {
            if (datos == null || datos.Length == 0) { return null; }
            // Skips a leading three-byte UTF-8 byte order mark, if there is one, so the serializer
            // starts reading at the JSON text itself.
            int desde = datos.Length >= 3 && datos[0] == 0xEF && datos[1] == 0xBB && datos[2] == 0xBF ? 3 : 0; // BOM
            using (MemoryStream ms = new MemoryStream(datos, desde, datos.Length - desde))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
        }

        public static byte[] Escribir<T>(T valor)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, valor);
                return ms.ToArray();
            }
        }
    }
}
