using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace BRIRENEX.Launcher
{
    /// <summary>
    /// Rutas de esta máquina y configuración del lanzador, de forma defensiva: si algo falta, los
    /// valores por defecto.
    /// </summary>
    internal static class Rutas
    {
        /// <summary>
        /// Used when lanzador.json is missing, unreadable, or has an empty servidor.
        /// </summary>
        public const string ServidorPorDefecto = "https://lanzador-servidor.example";
        public const string Producto = "ZENMEVO";
        public const string Paquete = "acad-r25";

        /// <summary>
        /// El año de este AutoCAD, detectado al arrancar con la versión del programa (25.x =
        /// AutoCAD 2025); vacío si no se pudo detectar.
        /// </summary>
        public static string AnioAutoCad { get; set; } = "";

        /// <summary>
        /// When the year was not detected, this is just "autocad".
        /// </summary>
        public static string Canal => "autocad" + AnioAutoCad;
        public static string Base => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIRENEX", "AutoCAD");
        public static string CarpetaPaquete => Path.Combine(Base, Paquete);
        public static string CarpetaRoaming => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIRENEX");
        public static string RutaLanzador => Assembly.GetExecutingAssembly().Location;

        public static string VersionLanzador
        { get { var v = Assembly.GetExecutingAssembly().GetName().Version; return "cad-" + v.ToString(3); } }

        private static Configuracion _config;

        /// <summary>El <c>lanzador.json</c> junto a este ensamblado; por defecto, el servidor oficial.</summary>
        public static Configuracion Config
        {
            get
            {
                // Read once and cached for the session, so later edits to lanzador.json take
                // effect on the next start.
                if (_config != null) return _config;
                Configuracion c = null;
                try
                {
                    var dir = Path.GetDirectoryName(RutaLanzador) ?? "";
                    var f = Path.Combine(dir, "lanzador.json");
                    // A file that fails to parse is logged and replaced by defaults.
                    if (File.Exists(f)) c = Json.Leer<Configuracion>(File.ReadAllBytes(f));
                }
                catch (Exception ex) { Registro.Escribir("lanzador.json no valido: " + ex.Message); }
                c = c ?? new Configuracion();
                if (string.IsNullOrWhiteSpace(c.Servidor)) c.Servidor = ServidorPorDefecto;
                c.Servidor = c.Servidor.TrimEnd('/');
                // Zero or negative values fall back to 3000 ms and 60 s. This includes absent
                // keys, which deserialize as 0.
                if (c.EsperaManifiestoMs <= 0) c.EsperaManifiestoMs = 3000;
                if (c.EsperaDescargaSegundos <= 0) c.EsperaDescargaSegundos = 60;
                _config = c;
                return c;
            }
        }
    }

    /// <summary>
    /// El <c>lanzador.json</c> del instalador; solo se leen las claves que sirven de override
    /// (servidor y tiempos de espera). Las demás claves las ignora la deserialización.
    /// </summary>
    [DataContract]
    internal sealed class Configuracion
    {
        [DataMember(Name = "servidor")] public string Servidor { get; set; }
        [DataMember(Name = "espera_manifiesto_ms")] public int EsperaManifiestoMs { get; set; }
        [DataMember(Name = "espera_descarga_s")] public int EsperaDescargaSegundos { get; set; }
    }
}
