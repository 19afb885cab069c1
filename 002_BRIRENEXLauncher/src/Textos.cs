/*
 * Holds every launcher message as a Spanish/English pair under a string key, and returns the one
 * that matches the Espanol flag. Aplicacion.Initialize sets that flag from the AutoCAD product
 * language before any message is shown. T looks up a key, and its overload then fills the {0} and
 * {1} placeholders with string.Format.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace BRIRENEX.Launcher
{
    /// <summary>
    /// Los avisos del lanzador, en el idioma de la instalación de AutoCAD (es/en).
    /// </summary>
    internal static class Textos
    {
        /// <summary>
        /// Starts as true, so any text read before Initialize sets the flag comes out in Spanish.
        /// Initialize sets it from the low 10 bits of ProductLcid (0x0A), or from the UI culture if
        /// reading ProductLcid throws.
        /// </summary>
        public static bool Espanol { get; set; } = true;

        /// <summary>
        /// Each key must match the one its callers pass exactly. The placeholder numbers in each
        /// pair must match the arguments those callers give to T. For example, "actualizado"
        /// expects two values: the version and the release notes.
        /// </summary>
        private static readonly Dictionary<string, (string es, string en)> Lista = new Dictionary<string, (string, string)>
        {
            // Alerta puts this title, a blank line and then the message in every alert dialog.
            ["titulo"] = ("BRIRENEX Rutinas para AutoCAD", "BRIRENEX Routines for AutoCAD"),

            ["primerArranqueSinRed"] = ("Para descargar las rutinas de BRIRENEX hace falta conexión a Internet la primera vez.\n\nConéctate y vuelve a abrir AutoCAD.",
                "An Internet connection is needed the first time to download the BRIRENEX routines.\n\nConnect and restart AutoCAD."),
            ["sinVersionValida"] = ("No hay ninguna versión válida de las rutinas de BRIRENEX para AutoCAD en este equipo y no se ha podido descargar.\n\nMira el registro en:\n{0}",
                "There is no valid version of the BRIRENEX routines for AutoCAD on this computer and it could not be downloaded.\n\nSee the log at:\n{0}"),
            ["sinPublicar"] = ("Todavía no hay ninguna versión de las rutinas de BRIRENEX publicada para AutoCAD {0}.",
                "No version of the BRIRENEX routines has been published for AutoCAD {0} yet."),
            ["bloqueada"] = ("Tu licencia de BRIRENEX no es válida ({0}). Las rutinas de BRIRENEX no se cargan.\n\nContacta con el administrador para reactivarla.",
                "Your BRIRENEX license is not valid ({0}). The BRIRENEX routines are not loaded.\n\nContact the administrator to reactivate it."),
            ["denegadaNueva"] = ("El servidor no acepta esta licencia: {0}", "The server does not accept this license: {0}"),

            ["descargando"] = ("\nBRIRENEX: descargando las rutinas v{0}…", "\nBRIRENEX: downloading routines v{0}…"),
            ["segundoPlano"] = ("\nBRIRENEX: hay una versión nueva (v{0}); se está descargando y se activará la próxima vez que abras AutoCAD.", "\nBRIRENEX: a new version (v{0}) is being downloaded; it will be activated next time you open AutoCAD."),
            ["cargada"] = ("\nBRIRENEX: rutinas v{0} cargadas.", "\nBRIRENEX: routines v{0} loaded."),
            ["actualizado"] = ("\nBRIRENEX: rutinas actualizadas a la v{0}. {1}", "\nBRIRENEX: routines updated to v{0}. {1}"),
            ["errorModulo"] = ("No se han podido cargar las rutinas de BRIRENEX v{0}.\n\n{1}", "BRIRENEX routines v{0} could not be loaded.\n\n{1}"),
            ["desarrollo"] = ("\nBRIRENEX: está instalada la versión de desarrollo (BRIRENEX.AutoCAD.bundle); el lanzador no carga nada para no duplicar la pestaña.",
                "\nBRIRENEX: the development version (BRIRENEX.AutoCAD.bundle) is installed; the launcher loads nothing to avoid a duplicate tab."),

            ["acercaSinLicencia"] = ("No hay licencia de BRIRENEX en este equipo.", "There is no BRIRENEX license on this computer."),
            ["acercaDenegada"] = ("El servidor no acepta la licencia: {0}", "The server does not accept the license: {0}"),
            ["acercaSinRed"] = ("No se ha podido contactar con el servidor.", "Could not reach the server."),
            ["acercaAlDia"] = ("Ya tienes la última versión (v{0}).", "You already have the latest version (v{0})."),
            ["acercaDescargada"] = ("Descargada la v{0}: se activará la próxima vez que abras AutoCAD.", "v{0} downloaded: it will be activated next time you open AutoCAD."),

            ["licTitulo"] = ("Activar licencia BRIRENEX", "Activate BRIRENEX license"),
            ["licCorreo"] = ("Correo:", "Email:"),
            ["licClave"] = ("Clave de licencia:", "License key:"),
            ["licActivar"] = ("Activar", "Activate"),
            ["licCancelar"] = ("Cancelar", "Cancel"),
        };

        /// <summary>
        /// An unknown key is not an error; it comes back unchanged. For example, T("xyz") returns
        /// "xyz", so a mistyped key shows up in the message rather than throwing.
        /// </summary>
        public static string T(string clave)
            => Lista.TryGetValue(clave, out var t) ? (Espanol ? t.es : t.en) : clave;

        public static string T(string clave, params object[] valores)
        {
            // If string.Format throws, for example when a template holds {1} but only one value
            // was passed, the raw template is returned with its placeholders still in it. With two
            // values and Espanol false, T("actualizado", "2.3", "notes") gives a new line and then
            // "BRIRENEX: routines updated to v2.3. notes".
            try { return string.Format(T(clave), valores); } catch { return T(clave); }
        }
    }
}
