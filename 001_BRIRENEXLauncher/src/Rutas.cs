using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace BRIRENEX.Launcher;

/// <summary>Rutas y lanzador.json. lanzador.json se lee junto a BRIRENEX.Launcher.dll.</summary>
internal static class Rutas
{
    /// <summary>Servidor al que se llama cuando lanzador.json no lo señala.</summary>
    public const string ServidorPorDefecto = "https://servidor-rutinas.example";

    /// <summary>Producto y paquete de esta instalación.</summary>
    public const string Producto = "ZENMEVO";
    /// <summary>
    /// Also names the package folder under Base.
    /// </summary>
    public const string Paquete = "net10";

    /// <summary>revit2026, revit2027…</summary>
    public static string Canal => "revit" + AnioRevit;

    /// <summary>%LocalAppData%\BRIRENEX\Rutinas.</summary>
    public static string Base => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BRIRENEX", "Rutinas");

    /// <summary>Base\net10.</summary>
    public static string CarpetaPaquete => Path.Combine(Base, Paquete);

    /// <summary>%AppData%\BRIRENEX (Roaming). licencia.dat.</summary>
    public static string CarpetaRoaming => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "BRIRENEX");

    /// <summary>
    /// The path of this DLL. lanzador.json is looked up next to it.
    /// </summary>
    public static string RutaLanzador => Assembly.GetExecutingAssembly().Location;
    public static string VersionLanzador => Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);

    /// <summary>Año de Revit en el que está cargado ahora; lo lleva cada línea del registro.</summary>
    public static string AnioRevit { get; set; } = "";

    private static Configuracion? _config;

    /// <summary>Configuración leída una vez, con valores por defecto donde falten.</summary>
    public static Configuracion Config
    {
        get
        {
            // After the first read, the same instance is returned. Edits to lanzador.json apply
            // only on the next process start.
            if (_config is not null) { return _config; }

            Configuracion? c = null;
            try
            {
                // lanzador.json está junto a BRIRENEX.Launcher.dll.
                string ruta = Path.Combine(Path.GetDirectoryName(RutaLanzador) ?? "", "lanzador.json");
                // A missing file is not an error: all defaults apply.
                if (File.Exists(ruta)) { c = Json.Leer<Configuracion>(File.ReadAllBytes(ruta)); }
            }
            catch (System.Exception e) { Registro.Escribir("lanzador.json no valido: " + e.Message); }

            c ??= new Configuracion();
            if (string.IsNullOrWhiteSpace(c.Servidor)) { c.Servidor = ServidorPorDefecto; }
            c.Servidor = c.Servidor.TrimEnd('/');
            // Zero, negative or absent values fall back to 3000 ms for the manifest and 30 s for
            // the download.
            if (c.EsperaManifiestoMs <= 0) { c.EsperaManifiestoMs = 3000; }
            if (c.EsperaDescargaSegundos <= 0) { c.EsperaDescargaSegundos = 30; }
            _config = c;
            return c;
        }
    }
}

/// <summary>lanzador.json: servidor y tiempos de espera del arranque.</summary>
[DataContract]
internal sealed class Configuracion
{
    /// <summary>
    /// Can be null after deserialisation. Config replaces a null or blank value before returning.
    /// </summary>
    [DataMember(Name = "servidor")] public string Servidor { get; set; } = null!;
    [DataMember(Name = "espera_manifiesto_ms")] public int EsperaManifiestoMs { get; set; }
    [DataMember(Name = "espera_descarga_s")] public int EsperaDescargaSegundos { get; set; }
}
