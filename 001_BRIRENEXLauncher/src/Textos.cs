/*
 * Supplies every user-facing launcher string in Spanish and English from one fixed table keyed by
 * short identifiers. T looks up a key and picks the language from the shared Espanol flag, and the
 * overload with values fills the {0} and {1} placeholders. A key that is not in the table comes
 * back as the key itself, so a missing entry shows its identifier on screen instead of throwing.
 */
using System.Collections.Generic;

namespace BRIRENEX.Launcher;

/// <summary>Textos del lanzador en español e inglés.</summary>
internal static class Textos
{
    /// <summary>
    /// Static and shared by every caller, so changing it switches the language of all strings
    /// looked up afterwards, but not of text already built or shown; until it is set, everything is
    /// Spanish.
    /// </summary>
    public static bool Espanol { get; set; } = true;

    /// <summary>
    /// For example, T("cerrar") gives "Cerrar" with Espanol true and "Close" with it false, while
    /// T("otra") gives "otra". Keys are case-sensitive because the table uses the default string
    /// comparer.
    /// </summary>
    public static string T(string clave) => Lista.TryGetValue(clave, out var par) ? (Espanol ? par.es : par.en) : clave;

    /// <summary>
    /// For example, T("descargando", "3.2.1") gives "Descargando las rutinas de BRIRENEX v3.2.1…";
    /// values beyond the highest placeholder are ignored. Calling the single-argument T on a text
    /// with placeholders leaves "{0}" in it literally, so such texts need this overload.
    /// </summary>
    public static string T(string clave, params object[] valores)
    {
        // string.Format throws when the text refers to a placeholder index with no matching value,
        // for example "licGracia" given only one value for {0} and {1}. The catch then returns the
        // unformatted text with the braces still visible.
        try { return string.Format(T(clave), valores); }
        catch { return T(clave); }
    }

    /// <summary>
    /// Each entry is a (es, en) pair; several texts carry {0} or {1} placeholders that callers must
    /// fill in this order. Supporting another language would need a third pair member plus a change
    /// to how T chooses between them.
    /// </summary>
    private static readonly Dictionary<string, (string es, string en)> Lista = new()
    {
        ["titulo"] = ("BRIRENEX Rutinas", "BRIRENEX Routines"),
        ["sinRutinas"] = ("Las rutinas de BRIRENEX no están cargadas.", "BRIRENEX routines are not loaded."),
        ["primerArranqueSinRed"] = ("Para descargar las rutinas de BRIRENEX hace falta conexión a Internet la primera vez.\n\nConéctate y vuelve a abrir Revit.", "An Internet connection is needed the first time to download the BRIRENEX routines.\n\nConnect and restart Revit."),
        ["sinVersionValida"] = ("No hay ninguna versión válida de las rutinas de BRIRENEX en este equipo y no se ha podido descargar.\n\nMira el registro en:\n{0}", "There is no valid version of the BRIRENEX routines on this computer and it could not be downloaded.\n\nSee the log at:\n{0}"),
        ["sinPublicar"] = ("Todavía no hay ninguna versión de las rutinas de BRIRENEX publicada para Revit {0}.", "No version of the BRIRENEX routines has been published for Revit {0} yet."),
        ["bloqueada"] = ("Tu licencia de BRIRENEX no es válida ({0}). Los botones de BRIRENEX quedan desactivados.\n\nContacta con el administrador para reactivarla.", "Your BRIRENEX license is not valid ({0}). The BRIRENEX buttons are disabled.\n\nContact the administrator to reactivate it."),
        ["denegadaNueva"] = ("El servidor no acepta esta licencia: {0}", "The server does not accept this license: {0}"),
        ["descargando"] = ("Descargando las rutinas de BRIRENEX v{0}…", "Downloading BRIRENEX routines v{0}…"),
        ["descargandoSegundoPlano"] = ("La descarga sigue en segundo plano. La versión nueva se activará la próxima vez que abras Revit.", "The download continues in the background. The new version will be activated next time you open Revit."),
        ["actualizado"] = ("BRIRENEX Rutinas actualizado a la v{0}", "BRIRENEX Routines updated to v{0}"),
        ["novedades"] = ("Novedades", "What's new"),
        ["cerrar"] = ("Cerrar", "Close"),
        ["errorModulo"] = ("No se han podido cargar las rutinas de BRIRENEX v{0}.\n\n{1}", "BRIRENEX routines v{0} could not be loaded.\n\n{1}"),
        ["versionAntiguaInstalada"] = ("Está instalado también el complemento antiguo de BRIRENEX (BRIRENEX.Rutinas.addin) en Revit {0}. Para no duplicar la pestaña, el lanzador no carga nada.\n\nVuelve a pasar el instalador nuevo o borra ese .addin.", "The old BRIRENEX add-in (BRIRENEX.Rutinas.addin) is also installed in Revit {0}. To avoid a duplicate tab, the launcher loads nothing.\n\nRun the new installer again or delete that .addin."),

        ["licTitulo"] = ("Activar licencia BRIRENEX", "Activate BRIRENEX license"),
        ["licCorreo"] = ("Correo:", "Email:"),
        ["licClave"] = ("Clave de licencia:", "License key:"),
        ["licActivar"] = ("Activar", "Activate"),
        ["licCancelar"] = ("Cancelar", "Cancel"),

        ["acercaTitulo"] = ("Acerca de BRIRENEX Rutinas", "About BRIRENEX Routines"),
        ["acercaInstalada"] = ("Versión instalada:", "Installed version:"),
        ["acercaServidor"] = ("Versión en el servidor:", "Server version:"),
        ["acercaCanal"] = ("Canal:", "Channel:"),
        ["acercaLicencia"] = ("Licencia:", "License:"),
        ["acercaLanzador"] = ("Lanzador:", "Launcher:"),
        ["acercaBuscar"] = ("Buscar actualizaciones", "Check for updates"),
        ["acercaBuscando"] = ("Buscando…", "Checking…"),
        ["acercaAlDia"] = ("Ya tienes la última versión.", "You already have the latest version."),
        ["acercaDescargada"] = ("Descargada la v{0}: se activará la próxima vez que abras Revit.", "v{0} downloaded: it will be activated next time you open Revit."),
        ["acercaSinRed"] = ("No se ha podido contactar con el servidor.", "Could not reach the server."),
        ["acercaLog"] = ("Abrir registro", "Open log"),
        ["acercaCambiarLicencia"] = ("Cambiar licencia…", "Change license…"),
        ["acercaLicenciaCambiada"] = ("Licencia guardada. Se usará la próxima vez que abras Revit.", "License saved. It will be used next time you open Revit."),
        ["desconocida"] = ("—", "—"),
        ["licValida"] = ("válida", "valid"),
        ["licSinComprobar"] = ("sin comprobar (sin conexión)", "not checked (offline)"),
        ["licDenegada"] = ("denegada: {0}", "denied: {0}"),
        ["licGracia"] = ("denegada: {0} (quedan {1} días)", "denied: {0} ({1} days left)"),
        ["licSinLicencia"] = ("sin licencia", "no license"),
    };
}
