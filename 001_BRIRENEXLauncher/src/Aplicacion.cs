using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using BRIRENEX.Contrato;

namespace BRIRENEX.Launcher
{
    /// <summary>
    /// Revit calls OnStartup once per session. The static fields below carry what that startup
    /// chose to later events and commands.
    /// </summary>
    public class Aplicacion : IExternalApplication
    {
        // Estado de la sesion, accesible para las ventanas.
        internal static LicenciaGuardada LicenciaActual;
        internal static Consulta UltimaConsulta;
        internal static Contexto ContextoActual;

        private static IBrirenexModule _modulo;
        private static string _versionAnunciar;     // si no es null, hay que avisar al arrancar
        private static Manifiesto _manifiestoCargado;
        private static Autodesk.Revit.UI.UIControlledApplication _app;

        public Result OnStartup(UIControlledApplication application)
        {
            // Kept so AlInicializar can unsubscribe itself from the same application.
            _app = application;
            try
            {
                Rutas.AnioRevit = application.ControlledApplication.VersionNumber;
                Textos.Espanol = application.ControlledApplication.Language
                    == Autodesk.Revit.ApplicationServices.LanguageType.Spanish;
                Registro.Escribir("---- Arranque. Lanzador " + Rutas.VersionLanzador
                    + ", canal " + Rutas.Canal + ", paquete " + Rutas.Paquete + ".");
                Arrancar(application);
            }
            catch (Exception e)
            {
                // No se tumba Revit por un fallo del lanzador: se registra y se sigue sin módulo.
                Registro.Escribir("Error en el arranque del lanzador: " + e);
            }
            // Always Succeeded, even when no module was loaded. Failures only reach the log.
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // _modulo is null when startup loaded nothing.
            try { _modulo?.Cerrar(application); }
            catch (Exception e) { Registro.Escribir("Error al cerrar el modulo: " + e.Message); }
            return Result.Succeeded;
        }

        // ----- arranque -----
        private static void Arrancar(UIControlledApplication application)
        {
            // Un BRIRENEX.Rutinas.addin antiguo en Autodesk\Revit\Addins\<año> duplicaria el menu.
            if (ComplementoAntiguoInstalado())
            {
                Registro.Escribir("BRIRENEX.Rutinas.addin antiguo presente: el lanzador no carga nada.");
                Avisos.UnaVezPorSesion(Textos.T("versionAntiguaInstalada", Rutas.AnioRevit));
                return;
            }

            EstadoLocal estado = Actualizador.LeerEstado();
            LicenciaGuardada licencia = Licencia.Cargar();
            bool licenciaNueva = false;
            if (licencia == null)
            {
                licencia = Licencia.Pedir(null); // primera vez: siempre se pide
                if (licencia == null)
                {
                    Registro.Escribir("Sin licencia (cancelada): no se carga nada.");
                    return;
                }
                licenciaNueva = true;
            }
            LicenciaActual = licencia;

            // The pending version, if any, is the one that will open, so it is the one reported to
            // the server.
            string activa = estado.Siguiente ?? estado.Activa;
            Consulta consulta = Actualizador.Consultar(licencia, activa, Rutas.Config.EsperaManifiestoMs);
            UltimaConsulta = consulta;
            // Set in memory only. The later GuardarEstado calls write it to disk.
            estado.UltimaComprobacion = DateTime.UtcNow.ToString("o");

            // Si la clave escrita es mala, la licencia no se guarda: una mala no tumba la buena.
            if (licenciaNueva)
            {
                if (consulta.Tipo == TipoConsulta.Denegada)
                {
                    Avisos.Mensaje(Textos.T("titulo"), Textos.T("denegadaNueva", consulta.Motivo));
                    return;
                }
                Licencia.Guardar(licencia);
            }

            switch (consulta.Tipo)
            {
                case TipoConsulta.Ok:
                    // A successful check clears the denial, so a later denial starts a fresh grace
                    // period.
                    estado.DenegadaDesde = null;
                    estado.MotivoDenegada = null;
                    estado.VersionServidor = consulta.Manifiesto.Version;
                    // GraciaDias is replaced only when the response carries a value. Otherwise the
                    // stored one stays.
                    if (consulta.GraciaDias != null) estado.GraciaDias = consulta.GraciaDias;
                    break;
                case TipoConsulta.Denegada:
                    // Only the first denial sets the date, so repeated denials do not restart the
                    // grace count.
                    if (estado.DenegadaDesde == null)
                        estado.DenegadaDesde = DateTime.UtcNow.ToString("o");
                    estado.MotivoDenegada = consulta.Motivo;
                    if (consulta.GraciaDias != null) estado.GraciaDias = consulta.GraciaDias;
                    break;
            }

            // Si la licencia da acceso y la nueva versión aún no está lista, se descarga
            // y se activa ya, en esta misma sesión.
            string versionAbrir = null;
            if (consulta.Tipo == TipoConsulta.Ok)
            {
                Manifiesto m = consulta.Manifiesto;
                // Already verified on disk, so nothing is downloaded.
                if (Actualizador.Verificar(m.Version) != null)
                    versionAbrir = m.Version;
                else if (DescargarAlArrancar(m, estado))
                    versionAbrir = m.Version;
            }

            // Si la que toca abrir esta dañada, la anterior.
            Manifiesto manifiesto = null;
            // Candidates in priority order: the server's version, the pending one, the active one,
            // then any other local version. Null or empty entries are skipped, and the first that
            // passes Verificar wins.
            foreach (string v in new[] { versionAbrir, estado.Siguiente, estado.Activa }
                .Concat(Actualizador.VersionesLocales()))
            {
                if (string.IsNullOrEmpty(v)) continue;
                manifiesto = Actualizador.Verificar(v);
                if (manifiesto != null) break;
            }

            // Worked out from the stored denial date, whatever this check returned, so an offline
            // start still honours an earlier denial.
            bool bloqueado = CalcularBloqueo(estado, out string motivo);
            Puente.Bloqueado = bloqueado;
            Puente.MotivoBloqueo = motivo;

            if (manifiesto == null)
            {
                // Saved before any message, so the denial date and check time persist even though
                // nothing loads.
                Actualizador.GuardarEstado(estado);
                if (consulta.Tipo == TipoConsulta.Denegada)
                    Avisos.Mensaje(Textos.T("titulo"), Textos.T("bloqueada", consulta.Motivo));
                else if (consulta.Tipo == TipoConsulta.SinPaquete)
                    Avisos.Mensaje(Textos.T("titulo"), Textos.T("sinPublicar", Rutas.AnioRevit));
                else if (consulta.Tipo == TipoConsulta.SinConexion && !estado.AvisoSinRed)
                {
                    // This notice is shown once. The flag is cleared after a later successful
                    // load.
                    Avisos.Mensaje(Textos.T("titulo"), Textos.T("primerArranqueSinRed"));
                    estado.AvisoSinRed = true;
                    Actualizador.GuardarEstado(estado);
                }
                else
                    Avisos.Mensaje(Textos.T("titulo"), Textos.T("sinVersionValida", Registro.Carpeta));
                return;
            }

            // Cargar la versión elegida: carpeta de la versión y, según el manifiesto, la dll.
            if (!CargarModulo(application, manifiesto))
            {
                // Activa is left unchanged, so the next start tries the same candidates again.
                Actualizador.GuardarEstado(estado);
                return;
            }
            _manifiestoCargado = manifiesto;

            // Promoción siguiente → activa, con la anterior guardada.
            if (estado.Activa != manifiesto.Version)
            {
                // Promotion happens only after a successful load. The replaced active version
                // becomes Anterior, the fallback.
                if (!string.IsNullOrEmpty(estado.Activa)) estado.Anterior = estado.Activa;
                estado.Activa = manifiesto.Version;
            }
            if (estado.Siguiente == manifiesto.Version) estado.Siguiente = null;

            // Si es nueva, avisar al arranque. "Anunciada" evita repetir entre sesiones.
            if (estado.Anunciada != manifiesto.Version)
            {
                // _versionAnunciar drives the notice in this session only. Anunciada keeps it from
                // repeating across sessions.
                _versionAnunciar = manifiesto.Version;
                estado.Anunciada = manifiesto.Version;
            }
            estado.AvisoSinRed = false;
            Actualizador.GuardarEstado(estado);
            // Active, fallback, pending and the version still downloading are all passed here.
            Actualizador.Limpiar(estado.Activa, estado.Anterior, estado.Siguiente,
                Actualizador.VersionEnDescarga);
            Registro.Escribir("Cargada la v" + manifiesto.Version + (bloqueado ? " (BLOQUEADA: " + motivo + ")" : "") + ".");

            // Reported only when this check accepted the licence.
            if (consulta.Tipo == TipoConsulta.Ok)
                Actualizador.InformarVersion(licencia, manifiesto.Version);

            // Los avisos van al terminar de cargar, para que Revit ya esté abierto.
            application.ControlledApplication.ApplicationInitialized += AlInicializar;
        }

        private static void AlInicializar(object sender,
            Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs e)
        {
            // Unsubscribes first so the notices run only once. A failure to unsubscribe is
            // ignored.
            try { _app.ControlledApplication.ApplicationInitialized -= AlInicializar; }
            catch { }
            try
            {
                // The block notice takes precedence. While blocked, the update notice is not
                // shown.
                if (Puente.Bloqueado)
                    Avisos.Mensaje(Textos.T("titulo"), Puente.MotivoBloqueo);
                else if (_versionAnunciar != null && _manifiestoCargado != null)
                    Ventanas.AvisoActualizado(_manifiestoCargado);
            }
            catch (Exception ex) { Registro.Escribir("Aviso al inicializar: " + ex.Message); }
        }

        // ----- Descarga al arrancar -----

        // Descarga la versión de una y espera, con el límite configurado. Lo que no de tiempo
        // termina bajándose en segundo plano y se activa en el siguiente arranque.
        private static bool DescargarAlArrancar(Manifiesto m, EstadoLocal estado)
        {
            Ventanas.Progreso ventana = new Ventanas.Progreso(Textos.T("descargando", m.Version));
            Task<bool> tarea = Actualizador.EmpezarDescarga(m, ventana.Avanzar);
            // The continuation re-reads the state from disk, since startup may have saved it in
            // the meantime, and marks startup's copy too, which startup may still save: both under
            // the state lock, so neither save undoes the other. It marks the version as pending
            // unless it is already active.
            tarea.ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result)
                {
                    // Llegó aunque el arranque ya siguiera: queda para el próximo.
                    lock (Actualizador.CerrojoEstado)
                    {
                        EstadoLocal ahora = Actualizador.LeerEstado();
                        if (ahora.Activa != m.Version)
                        {
                            ahora.Siguiente = m.Version;
                            Actualizador.GuardarEstado(ahora);
                        }
                        if (estado.Activa != m.Version) estado.Siguiente = m.Version;
                    }
                }
            });

            TimeSpan espera = TimeSpan.FromSeconds(Rutas.Config.EsperaDescargaSegundos);
            // On timeout the download keeps running, and returning false makes startup fall back
            // to a local version.
            if (!ventana.EsperarA(tarea, espera))
            {
                Registro.Escribir("La descarga de la v" + m.Version + " sigue en segundo plano; se activara en el proximo arranque.");
                return false;
            }
            return tarea.Result;
        }

        // Bloqueo por licencia denegada, con la gracia guardada o, si no hay, 7 días.
        private static bool CalcularBloqueo(EstadoLocal estado, out string motivo)
        {
            motivo = "";
            if (string.IsNullOrEmpty(estado.DenegadaDesde)) return false;
            // An unreadable date never blocks.
            if (!DateTime.TryParse(estado.DenegadaDesde, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTime desde))
                return false;
            // Negative values count as 0. Example: denied 10 days ago with no stored grace gives
            // 10 ≥ 7, so it is blocked. Denied 3.5 days ago, it is not.
            int gracia = Math.Max(0, estado.GraciaDias ?? 7);
            double dias = (DateTime.UtcNow - desde.ToUniversalTime()).TotalDays;
            if (dias < gracia)
            {
                Registro.Escribir("Licencia denegada hace " + dias.ToString("0.0") + " dias (gracia " + gracia + "): se sigue con la local.");
                return false;
            }
            motivo = Textos.T("bloqueada", estado.MotivoDenegada ?? "");
            return true;
        }

        // ----- Carga del módulo -----
        private static bool CargarModulo(UIControlledApplication application, Manifiesto m)
        {
            string carpeta = Actualizador.CarpetaVersion(m.Version);
            // Dll in the manifest uses forward slashes and is relative to the version folder.
            string dll = Path.Combine(carpeta, m.Dll.Replace('/', '\\'));
            try
            {
                Assembly ensamblado = CargarEnsamblado(dll, carpeta);
                Type tipo = TipoModulo(ensamblado);
                IBrirenexModule modulo = (IBrirenexModule)Activator.CreateInstance(tipo);
                Contexto ctx = new Contexto(m, carpeta);
                // Set before Inicializar so the module can reach them while it initializes.
                ContextoActual = ctx;
                Puente.Modulo = modulo;
                _modulo = modulo;
                modulo.Inicializar(application, ctx);
                return true;
            }
            catch (Exception e)
            {
                Registro.Escribir("No se pudo cargar el modulo v" + m.Version + ": " + e);
                // Activator.CreateInstance wraps constructor exceptions in
                // TargetInvocationException, and the inner exception carries the useful message.
                Exception causa = e is System.Reflection.TargetInvocationException ti && ti.InnerException != null
                    ? ti.InnerException : e;
                Avisos.Mensaje(Textos.T("titulo"), Textos.T("errorModulo", m.Version, causa.Message));
                return false;
            }
        }

        private static Type TipoModulo(Assembly ensamblado)
        {
            // Atributo del ensamblado manda; si no, la clase que implementa IBrirenexModule.
            try
            {
                ModuloBrirenexAttribute attr = ensamblado.GetCustomAttribute<ModuloBrirenexAttribute>();
                if (attr?.Tipo != null) return attr.Tipo;
            }
            catch (Exception e) { Registro.Escribir("Atributo ModuloBrirenex ilegible (" + e.Message + "): se busca la clase que implementa IBrirenexModule."); }

            Type[] tipos;
            // If some types fail to load, the ones that did load are still searched.
            try { tipos = ensamblado.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            { tipos = e.Types.Where(t => t != null).ToArray(); }
            List<Type> candidatos = tipos.Where(t => t.IsClass && !t.IsAbstract
                && typeof(IBrirenexModule).IsAssignableFrom(t)).ToList();
            // Exactly one concrete class is required. Zero or several throw, and CargarModulo
            // reports the error.
            if (candidatos.Count == 1) return candidatos[0];
            throw new InvalidOperationException("La DLL no tiene un modulo IBrirenexModule reconocible (" + candidatos.Count + " candidatos).");
        }

        // En un contexto aislado, las dependencias no se resuelven solas: se buscan junto a la dll.
        private static Assembly CargarEnsamblado(string dll, string carpeta)
        {
            // Loading into the launcher's own context lets the module bind IBrirenexModule to the
            // same type the cast in CargarModulo expects.
            AssemblyLoadContext ctx = AssemblyLoadContext.GetLoadContext(typeof(Aplicacion).Assembly)
                ?? AssemblyLoadContext.Default;
            ctx.Resolving += (c, nombre) =>
            {
                try
                {
                    // Only the version folder is searched, by simple name. Returning null lets
                    // resolution fail normally.
                    string posible = Path.Combine(carpeta, nombre.Name + ".dll");
                    return File.Exists(posible) ? c.LoadFromAssemblyPath(posible) : null;
                }
                catch { return null; }
            };
            return ctx.LoadFromAssemblyPath(dll);
        }

        // ----- El complemento antiguo y la licencia de sus versiones antiguas -----

        // Si el escritorio dejo un BRIRENEX.Rutinas.addin en %AppData%\Autodesk\Revit\Addins\<año>,
        // Revit carga DOS veces lo mismo: dos menús BRIRENEX. El lanzador no
        // lo toca —lo deja el escritorio— pero así no arranca encima de él.
        private static bool ComplementoAntiguoInstalado()
        {
            // Any error while building or checking the path counts as not installed.
            try
            {
                string ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Autodesk", "Revit", "Addins", Rutas.AnioRevit, "BRIRENEX.Rutinas.addin");
                return File.Exists(ruta);
            }
            catch { return false; }
        }

        // ----- Acción manual: botón y comando "buscar actualizaciones" -----

        // Devuelve el texto del resultado, para mostrarlo donde se haya pedido. No carga el
        // módulo ni toca Revit: aplica en el próximo arranque, como siempre.
        internal static async Task<string> BuscarActualizaciones()
        {
            // Falls back to the saved licence when startup never set one.
            LicenciaGuardada lic = LicenciaActual ?? Licencia.Cargar();
            if (lic == null) return Textos.T("licSinLicencia");

            EstadoLocal estado = Actualizador.LeerEstado();
            // Fixed 10-second wait here, unlike the configured wait used at startup.
            Consulta consulta = await Task.Run(() =>
                Actualizador.Consultar(lic, estado.Activa, 10000)).ConfigureAwait(false);
            UltimaConsulta = consulta;

            if (consulta.Tipo == TipoConsulta.Denegada) return Textos.T("licDenegada", consulta.Motivo);
            // Any other result, such as no connection or no package, gives the same no-network
            // text.
            if (consulta.Tipo != TipoConsulta.Ok) return Textos.T("acercaSinRed");

            Manifiesto m = consulta.Manifiesto;
            // State is re-read before each save because, during the awaits, startup or a
            // background download may write it.
            estado = Actualizador.LeerEstado();
            estado.VersionServidor = m.Version;
            estado.DenegadaDesde = null;
            Actualizador.GuardarEstado(estado);

            // Compared with the version running in this session, not with Activa.
            if (m.Version == ContextoActual?.Version) return Textos.T("acercaAlDia");

            if (Actualizador.Verificar(m.Version) == null)
            {
                // No progress window here. After ConfigureAwait(false) this may continue on a
                // thread-pool thread, so nothing here touches windows.
                bool bajada = await Actualizador.EmpezarDescarga(m, null).ConfigureAwait(false);
                if (!bajada) return Textos.T("acercaSinRed");
            }
            estado = Actualizador.LeerEstado();
            estado.Siguiente = m.Version;
            Actualizador.GuardarEstado(estado);
            return Textos.T("acercaDescargada", m.Version);
        }
    }
}
