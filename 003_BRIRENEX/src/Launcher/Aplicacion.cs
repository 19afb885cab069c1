using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using IntelliCAD.ApplicationServices;        // Core.Application, Document
using IntelliCAD.ApplicationServices.Core;
using Teigha.Runtime;

namespace BRIRENEX.Launcher
{
    /// <summary>IExtensionApplication del lanzador BRIRENEX.AutoCAD.bundle. Mismo patrón que
    /// Revit: al abrir se actualiza y carga la rutina BIMSIONARIO
    /// progecad-r27 (DLL compilada contra el API de AutoCAD).</summary>
    public class Aplicacion : IExtensionApplication
    {
        /// <summary>
        /// Set once per session so Arrancar never runs twice, even if Idle fires again before the
        /// handler is removed.
        /// </summary>
        private static bool _arrancado;

        /// <summary>Cuánto se espera el manifiesto en el arranque cuando ya hay una versión local
        /// que sirve: se descarga de fondo y se activa a la siguiente apertura, para no hacer
        /// esperar a AutoCAD cada vez que hay conexión.</summary>
        private const int EsperaConVersionSegundos = 15;

        /// <summary>Versión que se ha cargado en esta sesión, para «Acerca de».</summary>
        private static Manifiesto _cargado;

        private const string Programa = "progeCAD";

        /// <summary>Versión de la rutina cargada en esta sesión (lo pide «Acerca de»).</summary>
        public static string VersionCargada() => _cargado?.Version ?? "";

        /// <summary>Novedades de la versión cargada.</summary>
        public static string Novedades() => _cargado?.Notas(Textos.Espanol) ?? "";

        /// <summary>«Buscar actualizaciones»: consulta el servidor y, si hay versión nueva,
        /// la descarga para activarla en el próximo arranque.</summary>
        public static string BuscarActualizaciones()
        {
            try
            {
                // Only a stored licence is used here; this path never asks for one.
                var lic = Licencia.Cargar();
                if (lic == null) return Textos.T("acercaSinLicencia");

                var estado = Actualizador.LeerEstado();
                // The server is told the active version, not the pending one, because this runs
                // mid-session.
                var consulta = Actualizador.Consultar(lic, estado.Activa, 10000);
                if (consulta.Tipo == TipoConsulta.Denegada)
                    return Textos.T("acercaDenegada", consulta.Motivo);
                if (consulta.Tipo != TipoConsulta.Ok)
                    return Textos.T("acercaSinRed");

                var m = consulta.Manifiesto;
                // State is read again before saving, so a pending version written by a background
                // download in the meantime is kept rather than overwritten by the copy read before
                // the query.
                estado = Actualizador.LeerEstado();
                estado.VersionServidor = m.Version;
                estado.UltimaComprobacion = DateTime.UtcNow.ToString("o");
                // A successful answer ends any denial, so the grace period starts over at the next
                // refusal.
                estado.DenegadaDesde = null;
                Actualizador.GuardarEstado(estado);

                // Compared with what this session loaded, not with the saved state. With nothing
                // loaded the value is "", so any server version goes on to the download.
                if (m.Version == VersionCargada()) return Textos.T("acercaAlDia", m.Version);

                if (Actualizador.Verificar(m.Version) == null)
                {
                    // Result is only read after Wait returns true. On a timeout the download keeps
                    // running, but the user is told the server could not be reached. A faulted
                    // task makes Wait throw, which ends in the catch below.
                    var dl = Actualizador.EmpezarDescarga(m, null);
                    if (!dl.Wait(TimeSpan.FromSeconds(60)) || !dl.Result)
                        return Textos.T("acercaSinRed");
                }
                estado = Actualizador.LeerEstado();
                // Marked as pending so the next start tries it before the active version.
                estado.Siguiente = m.Version;
                Actualizador.GuardarEstado(estado);

                var notas = m.Notas(Textos.Espanol);
                return Textos.T("acercaDescargada", m.Version)
                       + (string.IsNullOrWhiteSpace(notas) ? "" : "\n\n" + notas);
            }
            catch (Exception ex)
            {
                Registro.Escribir("Buscar actualizaciones: " + ex);
                return Textos.T("acercaSinRed");
            }
        }

        public void Initialize()
        {
            try
            {
                // Must come before the log line below, because Rutas.Canal is built from this
                // year.
                Rutas.AnioAutoCad = AnioAutoCad();
                // Any UI language other than Spanish gets the English texts.
                Textos.Espanol = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es";
                Registro.Escribir("---- Arranque progeCAD. Lanzador " + Rutas.VersionLanzador
                    + ", canal " + Rutas.Canal + ", paquete " + Rutas.Paquete + ".");
                // Las llamadas que abren diálogos o Bimsionario necesitan el editor listo: se
                // esperan en Idle, como un ruteo más.
                IntelliCAD.ApplicationServices.Core.Application.Idle += AlEstarLibre;
            }
            catch (Exception ex)
            {
                Registro.Escribir("Error en el arranque del lanzador de AutoCAD: " + ex);
            }
        }

        public void Terminate() { }

        /// <summary>Application.Idle: cada vez que el programa se queda libre. El documento
        /// activo no basta: existe ya en Initialize y todavia no hay editor con el que
        /// comunicarse.</summary>
        private static void AlEstarLibre(object sender, EventArgs e)
        {
            // En arranque no hay aun interfaz lista mientras existan documentos sin mostrar.
            // Se espera al documento que acaba mostrado, en vez de ignorar Idle despues de que
            // el programa ya diera por terminado su propio arranque.
            if (IntelliCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
                return;
            // The handler stays attached while no document is active, and is removed only once one
            // is.
            IntelliCAD.ApplicationServices.Core.Application.Idle -= AlEstarLibre;
            if (_arrancado) return;
            _arrancado = true;
            try { Arrancar(); }
            catch (Exception ex) { Registro.Escribir("Error al arrancar: " + ex); }
        }

        /// <summary>Año principal AutoCAD. Ficha 27.</summary>
        private static string AnioAutoCad()
        {
            return "2027";
        }

        private static void Mensaje(string texto)
        {
            try
            {
                IntelliCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(texto);
            }
            catch { }
        }

        private static void Alerta(string texto)
        {
            // Mensaje en la ventana de comando y, si se puede, ventana. Los diálogos modales
            // recursivos desde handlers de eventos son delicados en Teigha: como el de licencia.
            try { IntelliCAD.ApplicationServices.Core.Application.ShowAlertDialog(Textos.T("titulo") + "\n\n" + texto); }
            catch { Mensaje("\n" + texto); }
        }

        private static bool DesarrolloInstalado()
        {
            return false;
        }

        private static void Arrancar()
        {
            if (DesarrolloInstalado())
            {
                Registro.Escribir("BRIRENEX.AutoCAD.bundle (desarrollo) presente: el lanzador no carga nada.");
                Mensaje(Textos.T("desarrollo"));
                return;
            }

            var estado = Actualizador.LeerEstado();
            var lic = Licencia.Cargar();
            var licenciaDeNueva = false;
            if (lic == null)
            {
                // Asks the user. Cancelling loads nothing and saves no state.
                lic = Licencia.Pedir(null);
                if (lic == null)
                {
                    Registro.Escribir("Sin licencia (cancelada): no se carga nada.");
                    return;
                }
                licenciaDeNueva = true;
            }

            // A pending version takes priority over the active one when asking the server.
            var version = estado.Siguiente ?? estado.Activa;
            var consulta = Actualizador.Consultar(lic, version, Rutas.Config.EsperaManifiestoMs);
            estado.UltimaComprobacion = DateTime.UtcNow.ToString("o");

            // Licencia recién metida: si el servidor la tumba no se guarda ni hay gracia, habría
            // que volver a ponerla en cada arranque. SinConexión la guarda (no le consta nada).
            if (licenciaDeNueva)
            {
                // A new licence the server rejects is neither stored nor given grace, and no
                // denial date is recorded. A no-network answer still stores it.
                if (consulta.Tipo == TipoConsulta.Denegada)
                {
                    Alerta(Textos.T("denegadaNueva", consulta.Motivo));
                    return;
                }
                Licencia.Guardar(lic);
            }

            // Estado para el arranque sin conexión y para la gracia de las denegaciones.
            switch (consulta.Tipo)
            {
                case TipoConsulta.Ok:
                    // Only Ok and Denegada touch the denial fields. No-network or no-package
                    // answers leave the grace clock as it was.
                    estado.DenegadaDesde = null;
                    estado.MotivoDenegada = null;
                    estado.VersionServidor = consulta.Manifiesto.Version;
                    // The grace is replaced only when the server sends one, so the last value
                    // received persists.
                    if (consulta.GraciaDias.HasValue) estado.GraciaDias = consulta.GraciaDias;
                    break;
                case TipoConsulta.Denegada:
                    // Set only on the first denial in a row. Later denials keep the original date,
                    // so the grace counts from that first refusal.
                    if (estado.DenegadaDesde == null)
                        estado.DenegadaDesde = DateTime.UtcNow.ToString("o");
                    estado.MotivoDenegada = consulta.Motivo;
                    if (consulta.GraciaDias.HasValue) estado.GraciaDias = consulta.GraciaDias;
                    break;
            }

            // Tirón de versión. En el arranque, si no hay nada descargado se descarga la versión
            // que el servidor dice que toca: mejor esperar que ponerse al día al abrir. Si ya hay
            // una válida, un manifiesto lento no puede colgar el arranque: se espera poco y, si
            // no contesta, la siguiente apertura recibe lo descargado en segundo plano.
            string descargada = null;
            if (consulta.Tipo == TipoConsulta.Ok)
            {
                var m = consulta.Manifiesto;
                if (Actualizador.Verificar(m.Version) != null)
                    descargada = m.Version;
                else if (!HayVersionLocal(estado))
                {
                    Mensaje(Textos.T("descargando", m.Version));
                    var dl = Actualizador.EmpezarDescarga(m, null);
                    // The wait length comes from lanzador.json, 60 s by default. With nothing
                    // local this is the only chance to load anything this session.
                    if (dl.Wait(TimeSpan.FromSeconds(Rutas.Config.EsperaDescargaSegundos)) && dl.Result)
                        descargada = m.Version;
                    else
                        SiguienteAlAcabar(dl, m.Version, estado); // termina y se activa a la siguiente apertura
                }
                else
                {
                    var dl = Actualizador.EmpezarDescarga(m, null);
                    if (dl.Wait(TimeSpan.FromSeconds(EsperaConVersionSegundos)) && dl.Result)
                        descargada = m.Version;
                    else
                    {
                        SiguienteAlAcabar(dl, m.Version, estado);
                        Mensaje(Textos.T("segundoPlano", m.Version));
                    }
                }
            }

            // Candidates in order: just downloaded, pending, active, then every local version.
            // Empty entries are skipped, and the first one Verificar accepts wins. A duplicate is
            // just checked twice.
            var elegida = new[] { descargada, estado.Siguiente, estado.Activa }
                .Concat(Actualizador.VersionesLocales())
                .Where(s => !string.IsNullOrEmpty(s))
                .Select(s => Actualizador.Verificar(s))
                .FirstOrDefault(x => x != null);

            // Checked after choosing a version, so a blocked start still saves the denial date and
            // reason.
            if (Bloqueada(estado, out var motivo))
            {
                Actualizador.GuardarEstado(estado);
                Registro.Escribir("Licencia BLOQUEADA: no se cargan las rutinas.");
                Alerta(motivo);
                return;
            }

            if (elegida == null)
            {
                Actualizador.GuardarEstado(estado);
                if (consulta.Tipo == TipoConsulta.Denegada) Alerta(Textos.T("bloqueada", consulta.Motivo));
                else if (consulta.Tipo == TipoConsulta.SinPaquete) Alerta(Textos.T("sinPublicar", Rutas.AnioAutoCad));
                else if (consulta.Tipo == TipoConsulta.SinConexion && !estado.AvisoSinRed)
                {
                    Alerta(Textos.T("primerArranqueSinRed"));
                    estado.AvisoSinRed = true;
                    Actualizador.GuardarEstado(estado);
                }
                else Alerta(Textos.T("sinVersionValida", Registro.Carpeta));
                return;
            }

            // On failure the state is saved with Activa unchanged, so the same candidates are
            // tried again at the next start.
            if (!CargarModulo(elegida))
            {
                Actualizador.GuardarEstado(estado);
                return;
            }

            _cargado = elegida;
            // Compared before Anunciada is overwritten below. A rollback to an older version also
            // counts as new.
            var esNueva = estado.Anunciada != elegida.Version;
            if (estado.Activa != elegida.Version)
            {
                // The previous active version is kept as Anterior, which protects it from the
                // cleanup below.
                if (!string.IsNullOrEmpty(estado.Activa)) estado.Anterior = estado.Activa;
                estado.Activa = elegida.Version;
            }
            // The pending version is cleared only when it is the one just loaded. A pending
            // version that failed verification stays.
            if (estado.Siguiente == elegida.Version) estado.Siguiente = null;
            estado.Anunciada = elegida.Version;
            estado.AvisoSinRed = false;
            Actualizador.GuardarEstado(estado);

            // Limpieza segura: no se toca lo que está activo, lo anterior, lo pendiente (también
            // válido) ni una descarga en marcha; se conserva el buffer y se borra el resto.
            Actualizador.Limpiar(estado.Activa, estado.Anterior, estado.Siguiente,
                Actualizador.VersionEnDescarga);

            Registro.Escribir("Cargada la v" + elegida.Version + ".");
            Mensaje(esNueva
                ? Textos.T("actualizado", elegida.Version, elegida.Notas(Textos.Espanol) ?? "")
                : Textos.T("cargada", elegida.Version));

            // Reported only after a successful server answer in this start.
            if (consulta.Tipo == TipoConsulta.Ok) Actualizador.InformarVersion(lic, elegida.Version);
        }

        /// <summary>Hay algo con lo que arrancar sin esperar a la red: una descarga que sirve, o
        /// una versión ya instalada en esta máquina.</summary>
        private static bool HayVersionLocal(EstadoLocal estado)
        {
            // Same candidates as the final choice, minus the fresh download. Verificar decides
            // what counts as usable.
            return new[] { estado.Siguiente, estado.Activa }
                .Concat(Actualizador.VersionesLocales())
                .Any(v => !string.IsNullOrEmpty(v) && Actualizador.Verificar(v) != null);
        }

        /// <summary>Al terminar una descarga que tardó, se deja por si para la próxima apertura.</summary>
        private static void SiguienteAlAcabar(Task<bool> tarea, string version, EstadoLocal enArranque)
        {
            // Runs whenever the task ends, before or after Arrancar saves. Under the state lock it
            // marks the state read afresh and Arrancar's copy, so neither save undoes the other.
            // Faulted, cancelled or false results change nothing, and a version that is already
            // active is not marked pending.
            tarea.ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result)
                {
                    lock (Actualizador.CerrojoEstado)
                    {
                        var estado = Actualizador.LeerEstado();
                        if (estado.Activa != version)
                        {
                            estado.Siguiente = version;
                            Actualizador.GuardarEstado(estado);
                        }
                        if (enArranque.Activa != version) enArranque.Siguiente = version;
                    }
                }
            });
        }

        /// <summary>¿Se cumple la gracia desde la última denegación del servidor? El tope es lo que
        /// el Worker debería mandar (set gracia_dias); si no lo manda se usa el valor por defecto.</summary>
        private static bool Bloqueada(EstadoLocal estado, out string motivo)
        {
            motivo = "";
            if (string.IsNullOrEmpty(estado.DenegadaDesde)) return false;
            // RoundtripKind keeps the UTC marker written with "o". An unreadable date never
            // blocks.
            if (!DateTime.TryParse(estado.DenegadaDesde, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var desde)) return false;
            // No grace from the server means 7 days; a negative one becomes 0, which blocks at
            // once. Example: denied on day 0 with 7 days, a start at 6.9 days still loads and one
            // at 7.0 blocks.
            var dias = Math.Max(0, estado.GraciaDias ?? 7);
            if ((DateTime.UtcNow - desde.ToUniversalTime()).TotalDays < dias) return false;

            motivo = Textos.T("bloqueada", estado.MotivoDenegada ?? "");
            return true;
        }

        /// <summary>Lanza la DLL de la versión con NETLOAD (como el NETLOAD de Revit: se carga el
        /// ensamblado de la carpeta de la versión y Bimsionario se engancha solo despues). FILEDIA a
        /// cero durante el comando, si no sale el cuadro de seleccion de archivo.</summary>
        private static bool CargarModulo(Manifiesto m)
        {
            // The manifest path uses '/' and is joined as a Windows path here.
            var dll = System.IO.Path.Combine(
                Actualizador.CarpetaVersion(m.Version), m.Dll.Replace('/', '\\'));
            try
            {
                var doc = IntelliCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) throw new InvalidOperationException("sin dibujo abierto");
                // Turned back to '/' because a backslash inside a LISP string is an escape
                // character.
                var ruta = dll.Replace('\\', '/');
                // FILEDIA is saved and restored around NETLOAD. The call only queues the command,
                // so true means queued; the catch covers only errors raised before that.
                doc.SendStringToExecute("(progn (setq brirenex:fd (getvar \"FILEDIA\")) "
                    + "(setvar \"FILEDIA\" 0) (command \"NETLOAD\" \"" + ruta + "\") "
                    + "(setvar \"FILEDIA\" brirenex:fd) (princ)) ", true, false, false);
                Registro.Escribir("NETLOAD de " + dll);
                return true;
            }
            catch (Exception ex)
            {
                Registro.Escribir("No se pudo cargar el modulo v" + m.Version + ": " + ex);
                Alerta(Textos.T("errorModulo", m.Version, ex.Message));
                return false;
            }
        }
    }

    /// <summary>Textos en vocabulario CAD: bloques y capas en lugar de familias, parámetros y muros.</summary>
    internal static class Textos
    {
        public static string T(string clave)
        {
            // An unknown key returns the key itself.
            if (!Lista.TryGetValue(clave, out var t)) return clave;
            // The bundle name is replaced first. Otherwise "AutoCAD" inside it would become
            // "BRIRENEX.progeCAD.bundle" instead of "BRIRENEX.ProgeCAD".
            return (Espanol ? t.es : t.en)
                .Replace("BRIRENEX.AutoCAD.bundle", "BRIRENEX.ProgeCAD")
                .Replace("AutoCAD", "progeCAD");
        }

        public static string T(string clave, params object[] valores)
        {
            // If the values don't match the placeholders, the text is returned unformatted instead
            // of throwing.
            try { return string.Format(T(clave), valores); }
            catch { return T(clave); }
        }

        /// <summary>true: castellano; false: inglés internacional.</summary>
        public static bool Espanol { get; set; } = true;

        /// <summary>
        /// Each entry is a Spanish and English pair, and both must use the same {n} placeholders.
        /// </summary>
        private static readonly Dictionary<string, (string es, string en)> Lista =
            new Dictionary<string, (string, string)>
        {
            ["titulo"] = ("BRIRENEX Rutinas para AutoCAD", "BRIRENEX Routines for AutoCAD"),

            ["primerArranqueSinRed"] = (
                "Para descargar las rutinas de BRIRENEX hace falta conexión a Internet la primera vez."
                + "\n\nConéctate y vuelve a abrir AutoCAD.",
                "An Internet connection is needed the first time to download the BRIRENEX routines."
                + "\n\nConnect and restart AutoCAD."),

            ["sinVersionValida"] = (
                "No hay ninguna versión válida de las rutinas de BRIRENEX para AutoCAD en este equipo y"
                + " no se ha podido descargar.\n\nMira el registro en:\n{0}",
                "There is no valid version of the BRIRENEX routines for AutoCAD on this computer and it"
                + " could not be downloaded.\n\nSee the log at:\n{0}"),

            ["sinPublicar"] = (
                "Todavía no hay ninguna versión de las rutinas de BRIRENEX publicada para AutoCAD {0}.",
                "No version of the BRIRENEX routines has been published for AutoCAD {0} yet."),

            ["bloqueada"] = (
                "Tu licencia de BRIRENEX no es válida ({0})."
                + " Las rutinas de BRIRENEX no se cargan."
                + "\n\nContacta con el administrador para reactivarla.",
                "Your BRIRENEX license is not valid ({0}). The BRIRENEX routines are not loaded."
                + "\n\nContact the administrator to reactivate it."),

            ["denegadaNueva"] = (
                "El servidor no acepta esta licencia: {0}",
                "The server does not accept this license: {0}"),

            ["descargando"] = (
                "\nBRIRENEX: descargando las rutinas v{0}…",
                "\nBRIRENEX: downloading routines v{0}…"),

            ["segundoPlano"] = (
                "\nBRIRENEX: hay una versión nueva (v{0}); se está descargando y se activará"
                + " la próxima vez que abras AutoCAD.",
                "\nBRIRENEX: a new version (v{0}) is being downloaded; it will be activated"
                + " next time you open AutoCAD."),

            ["cargada"] = (
                "\nBRIRENEX: rutinas v{0} cargadas.",
                "\nBRIRENEX: routines v{0} loaded."),

            ["actualizado"] = (
                "\nBRIRENEX: rutinas actualizadas a la v{0}. {1}",
                "\nBRIRENEX: routines updated to v{0}. {1}"),

            ["errorModulo"] = (
                "No se han podido cargar las rutinas de BRIRENEX v{0}.\n\n{1}",
                "BRIRENEX routines v{0} could not be loaded.\n\n{1}"),

            ["desarrollo"] = (
                "\nBRIRENEX: está instalada la versión de desarrollo (BRIRENEX.AutoCAD.bundle);"
                + " el lanzador no carga nada para no duplicar la pestaña.",
                "\nBRIRENEX: the development version (BRIRENEX.AutoCAD.bundle) is installed;"
                + " the launcher loads nothing to avoid a duplicate tab."),

            ["acercaSinLicencia"] = ("No hay licencia de BRIRENEX en este equipo.", "There is no BRIRENEX license on this computer."),
            ["acercaDenegada"]    = ("El servidor no acepta la licencia: {0}", "The server does not accept the license: {0}"),
            ["acercaSinRed"]      = ("No se ha podido contactar con el servidor.", "Could not reach the server."),
            ["acercaAlDia"]       = ("Ya tienes la última versión (v{0}).", "You already have the latest version (v{0})."),
            ["acercaDescargada"]  = ("Descargada la v{0}: se activará la próxima vez que abras AutoCAD.", "v{0} downloaded: it will be activated next time you open AutoCAD."),

            ["licTitulo"]   = ("Activar licencia BRIRENEX", "Activate BRIRENEX license"),
            ["licCorreo"]   = ("Correo:", "Email:"),
            ["licClave"]    = ("Clave de licencia:", "License key:"),
            ["licActivar"]  = ("Activar", "Activate"),
            ["licCancelar"] = ("Cancelar", "Cancel"),
        };
    }

    /// <summary>Respuesta del servidor a la consulta de licencia y versión.</summary>
    internal sealed class Consulta
    {
        public TipoConsulta Tipo;
        public Manifiesto Manifiesto;
        public string Motivo;
        /// <summary>
        /// Null when the server sends no grace; the saved value is then kept.
        /// </summary>
        public int? GraciaDias;
    }
}
