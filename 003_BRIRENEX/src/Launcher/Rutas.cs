using System;

namespace BRIRENEX.Launcher
{
    /// <summary>Rutas fijas de esta máquina. Sin variables de entorno: son del cliente y no se
    /// resuelven bien desde la ventana de comando del programa.</summary>
    internal static class Rutas
    {
        /// <summary>Respaldo si falta lanzador.json: la URL donde está desplegado el Worker de
        /// licencias y actualizaciones BRIRENEX.</summary>
        public const string ServidorPorDefecto = "https://rutinas-worker.example";

        /// <summary>Canal de actualización. AutoCAD 2027 se usa como carril principal.</summary>
        public static string Canal => "progecad" + AnioAutoCad;

        /// <summary>Producto de rutinas en el Worker. No cambia aunque cambie el canal de empaquetado.</summary>
        public const string Producto = "BIMSIONARIO";

        /// <summary>Paquete de rutinas que se descarga. progecad-r27: versión de
        /// salida de la DLL BIMSIONARIO (progeCAD 27).</summary>
        public const string Paquete = "progecad-r27";

        /// <summary>Año AutoCAD activo. Ficha 27.</summary>
        public static string AnioAutoCad { get; set; } = "";

        /// <summary>
        /// Filled on first access and kept for the session, so edits to lanzador.json take effect
        /// only after a restart.
        /// </summary>
        private static Configuracion _config;

        /// <summary>Lo que manda AutoCAD: %LOCALAPPDATA%\BRIRENEX\ProgeCAD\.</summary>
        public static string Base => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIRENEX", "ProgeCAD");

        public static string CarpetaPaquete => System.IO.Path.Combine(Base, Paquete);

        public static string CarpetaRoaming => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIRENEX"
        );

        /// <summary>DLL del lanzador (la que carga AutoCAD), para la instalación automática.</summary>
        public static string RutaLanzador => System.Reflection.Assembly.GetExecutingAssembly().Location;

        /// <summary>Versión del lanzador, solo informativa (no la del paquete), con el
        /// prefijo pcad-.</summary>
        public static string VersionLanzador
            => "pcad-" + System.Reflection.Assembly.GetExecutingAssembly()
                   .GetName().Version.ToString(3);

        /// <summary>Configuración del lanzador (lanzador.json junto a la DLL). Si falta o no
        /// se lee, se usan los valores por defecto: el lanzador tiene que arrancar igual.</summary>
        public static Configuracion Config
        {
            get
            {
                if (_config != null) return _config;
                Configuracion c = null;
                try
                {
                    // With no directory the file name stays relative.
                    var ruta = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(RutaLanzador) ?? "", "lanzador.json");
                    if (System.IO.File.Exists(ruta))
                        c = Json.Leer<Configuracion>(System.IO.File.ReadAllBytes(ruta));
                }
                catch (Exception ex)
                {
                    Registro.Escribir("lanzador.json no valido: " + ex.Message);
                }
                // A missing, unreadable or partial file still yields usable values.
                c = c ?? new Configuracion();
                if (string.IsNullOrWhiteSpace(c.Servidor)) c.Servidor = ServidorPorDefecto;
                c.Servidor = c.Servidor.TrimEnd('/');
                // Zero or negative waits fall back to defaults: 3000 ms for the manifest and 60 s
                // for the download.
                if (c.EsperaManifiestoMs <= 0) c.EsperaManifiestoMs = 3000;
                if (c.EsperaDescargaSegundos <= 0) c.EsperaDescargaSegundos = 60;
                _config = c;
                return c;
            }
        }
    }

    /// <summary>Configuración del lanzador: lanzador.json al lado de la DLL. La manda el empaquetador
    /// (plantilla AutoCAD/empaquetado/lanzador.json) y el lanzador instalado nunca se actualiza.</summary>
    [System.Runtime.Serialization.DataContract]
    internal sealed class Configuracion
    {
        /// <summary>
        /// These names are the JSON keys. A missing key leaves null or 0, which Config then
        /// replaces.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "servidor")]
        public string Servidor { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "espera_manifiesto_ms")]
        public int EsperaManifiestoMs { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "espera_descarga_s")]
        public int EsperaDescargaSegundos { get; set; }
    }
}
