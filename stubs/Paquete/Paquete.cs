// Stand-in: the packager that publishes a routines version to the server (the ZIP in the server's
// folder and its manifest), and the try behind the licence check: since the server never accepts a
// licence, it hands that manifest to the launcher's own Actualizador.EmpezarDescarga.
// mono Paquete.exe <launcher dll> <module folder> <version> <folder of ZIPs> [notes]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Paquete
{
    public static class Paquete
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4) { Console.Error.WriteLine("uso: mono Paquete.exe <BRIRENEX.Launcher.dll> <carpeta del modulo> <version> <carpeta de ZIPs> [notas]"); return 2; }
            var lanzador = Assembly.LoadFrom(args[0]);
            var rutas = lanzador.GetType("BRIRENEX.Launcher.Rutas", true);
            var paquete = (string)rutas.GetField("Paquete").GetValue(null);
            var config = rutas.GetProperty("Config").GetValue(null);
            var servidor = (string)config.GetType().GetProperty("Servidor").GetValue(config);
            var json = Empaquetar(args[1], args[2], paquete, args[3], servidor, args.Length > 4 ? args[4] : null);
            var tipoManifiesto = lanzador.GetType("BRIRENEX.Launcher.Manifiesto", true);
            var manifiesto = lanzador.GetType("BRIRENEX.Launcher.Json", true).GetMethod("Leer").MakeGenericMethod(tipoManifiesto).Invoke(null, new object[] { json });
            var descarga = (Task<bool>)lanzador.GetType("BRIRENEX.Launcher.Actualizador", true).GetMethod("EmpezarDescarga").Invoke(null, new[] { manifiesto, null });
            Console.WriteLine(paquete + " v" + args[2] + (descarga.Result ? " descargada y comprobada por el lanzador." : ": la descarga ha fallado (mira logs/lanzador.log)."));
            return descarga.Result ? 0 : 1;
        }

        /// <summary>Deja el ZIP de la carpeta en carpetaZips y devuelve su manifiesto (JSON).</summary>
        public static byte[] Empaquetar(string carpetaModulo, string version, string paquete, string carpetaZips, string servidor, string notas = null)
        {
            var nombre = paquete + "-" + version + ".zip";
            var zip = Path.Combine(carpetaZips, nombre);
            Directory.CreateDirectory(carpetaZips);
            File.Delete(zip);
            var m = new Manifiesto { Paquete = paquete, Version = version, Contrato = 1, Archivos = new List<Archivo>(), ZipUrl = servidor.TrimEnd('/') + "/paquetes/" + nombre };
            m.NotasEs = m.NotasEn = notas ?? "Rutinas v" + version + ".";
            var raiz = Path.GetFullPath(carpetaModulo).TrimEnd('/') + "/";
            using (var archivo = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var sha = SHA256.Create())
            {
                foreach (var f in Directory.GetFiles(raiz, "*", SearchOption.AllDirectories))
                {
                    var ruta = f.Substring(raiz.Length);
                    archivo.CreateEntryFromFile(f, ruta);
                    m.Archivos.Add(new Archivo { Ruta = ruta, Tamano = new FileInfo(f).Length, Sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(f))).Replace("-", "").ToLowerInvariant() });
                    if (m.Dll == null && ruta.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) m.Dll = ruta;
                }
            }
            m.ZipTamano = new FileInfo(zip).Length;
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(Manifiesto)).WriteObject(ms, m);
                return ms.ToArray();
            }
        }

        [DataContract]
        private sealed class Manifiesto
        {
            [DataMember(Name = "paquete")] public string Paquete { get; set; }
            [DataMember(Name = "version")] public string Version { get; set; }
            [DataMember(Name = "contrato")] public int Contrato { get; set; }
            [DataMember(Name = "dll")] public string Dll { get; set; }
            [DataMember(Name = "notas_es")] public string NotasEs { get; set; }
            [DataMember(Name = "notas_en")] public string NotasEn { get; set; }
            [DataMember(Name = "archivos")] public List<Archivo> Archivos { get; set; }
            [DataMember(Name = "zip_url")] public string ZipUrl { get; set; }
            [DataMember(Name = "zip_tamano")] public long ZipTamano { get; set; }
        }

        [DataContract]
        private sealed class Archivo
        {
            [DataMember(Name = "ruta")] public string Ruta { get; set; }
            [DataMember(Name = "tamano")] public long Tamano { get; set; }
            [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        }
    }
}
