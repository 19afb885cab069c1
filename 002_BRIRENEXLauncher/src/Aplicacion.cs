using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: ExtensionApplication(typeof(BRIRENEX.Launcher.Aplicacion))]

namespace BRIRENEX.Launcher
{
    /// <summary>
    /// Entry point that AutoCAD creates through the assembly's ExtensionApplication attribute. All
    /// real work waits for the first Idle event and then runs once per session.
    /// </summary>
    public class Aplicacion : IExtensionApplication
    {
        /// <summary>
        /// Set on the first Idle so that a repeated Idle delivery cannot load the module twice.
        /// </summary>
        private static bool _arrancado;

        // Espera de la descarga cuando ya hay una versión válida en local: si no llega a tiempo,
        // este arranque sigue con lo local.
        private const int EsperaConVersionSegundos = 15;

        // El módulo recién cargado (para el acerca-de).
        private static Manifiesto _cargado;

        private const string Programa = "AutoCAD";

        /// <summary>
        /// Versión de la rutina cargada en esta sesión (la que el lanzador puso en marcha); vacía si
        /// no hay nada cargado todavía. La enseña el menú «Acerca de…».
        /// </summary>
        public static string VersionCargada() => _cargado?.Version ?? "";

        /// <summary>
        /// Las novedades de la versión cargada, en el idioma de AutoCAD; vacías si no hay nada cargado.
        /// </summary>
        public static string Novedades() => _cargado?.Notas(Textos.Espanol) ?? "";

        /// <summary>
        /// El «Acerca de…»: pregunta al servidor la última versión y, si es distinta de la de esta
        /// sesión, la verifica o descarga en este equipo (se activa la próxima vez que arranque AutoCAD) y
        /// enseña las novedades de esa versión. No toca <c>activa</c>: eso lo hace el arranque, que
        /// es el único que sabe cargarla.
        /// </summary>
        public static string BuscarActualizaciones()
        {
            try
            {
                // Without a stored licence the server is not contacted and the user only gets a
                // message.
                var guardada = Licencia.Cargar();
                if (guardada == null) return Textos.T("acercaSinLicencia");
                var estado = Actualizador.LeerEstado();
                // The About path uses a fixed 10 s limit instead of EsperaManifiestoMs from
                // lanzador.json.
                var consulta = Actualizador.Consultar(guardada, estado.Activa, 10000);
                if (consulta.Tipo == TipoConsulta.Denegada) return Textos.T("acercaDenegada", consulta.Motivo);
                // Any other result, such as no connection or no package, is reported the same way
                // as a network failure.
                if (consulta.Tipo != TipoConsulta.Ok) return Textos.T("acercaSinRed");

                var manifiesto = consulta.Manifiesto;
                // The state is read again just before writing, so this write starts from the last
                // saved state rather than from a copy taken before the network call.
                estado = Actualizador.LeerEstado();
                estado.VersionServidor = manifiesto.Version;
                estado.UltimaComprobacion = DateTime.UtcNow.ToString("o");
                // An accepted query clears the start of the denied period. A later denial then
                // starts a fresh grace period.
                estado.DenegadaDesde = null;
                Actualizador.GuardarEstado(estado);

                // This compares with the version running in this session, not with estado.Activa.
                // With nothing loaded, VersionCargada is empty and never matches.
                if (manifiesto.Version == VersionCargada()) return Textos.T("acercaAlDia", manifiesto.Version);
                // A null from Verificar means there is no valid local copy of that version, so it
                // has to be downloaded first.
                if (Actualizador.Verificar(manifiesto.Version) == null)
                {
                    // Aquí no hay prisa: hasta 60 s para la descarga.
                    var bajada = Actualizador.EmpezarDescarga(manifiesto);
                    // Result is read only after Wait returns true, so this never blocks beyond 60
                    // s. A timed-out or failed download ends in the no-network text.
                    if (!bajada.Wait(TimeSpan.FromSeconds(60)) || !bajada.Result)
                        return Textos.T("acercaSinRed");
                }
                estado = Actualizador.LeerEstado();
                // The version is only marked as next. Startup is what loads it and makes it
                // active.
                estado.Siguiente = manifiesto.Version;
                Actualizador.GuardarEstado(estado);
                var novedades = manifiesto.Notas(Textos.Espanol);
                return Textos.T("acercaDescargada", manifiesto.Version) + (string.IsNullOrWhiteSpace(novedades) ? "" : "\n\n" + novedades);
            }
            catch (Exception ex)
            {
                // Any failure becomes the generic no-network text, and the details go only to the
                // log.
                Registro.Escribir("Buscar actualizaciones: " + ex);
                return Textos.T("acercaSinRed");
            }
        }

        public void Initialize()
        {
            try
            {
                // This must run before anything reads Rutas.Canal. The low 10 bits of an LCID are
                // the primary language and 0x0A is Spanish, so every Spanish variant (0x040A,
                // 0x0C0A…) selects Spanish. If the product LCID cannot be read, the Windows UI
                // culture decides.
                Rutas.AnioAutoCad = AnioAutoCad();
                // El idioma lo decide la instalación de AutoCAD, no el del SO (que puede ser inglés).
                try { Textos.Espanol = ((int)Autodesk.AutoCAD.Runtime.SystemObjects.DynamicLinker.ProductLcid & 0x3FF) == 0x0A; }
                catch { Textos.Espanol = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es"; }
                Registro.Escribir("---- Arranque AutoCAD. Lanzador " + Rutas.VersionLanzador + ", canal " + Rutas.Canal + ", paquete " + Rutas.Paquete + ".");
                // La carga espera a que AutoCAD esté libre.
                App.Idle += AlEstarLibre;
            }
            catch (Exception ex)
            {
                // Initialize never throws into AutoCAD. A failure before the Idle subscription
                // means nothing is loaded this session.
                Registro.Escribir("Error en el arranque del lanzador de AutoCAD: " + ex);
            }
        }

        public void Terminate() { }

        // Se desengancha en el primer 'Idle'; el indicador evita arrancar dos veces.
        private static void AlEstarLibre(object sender, EventArgs e)
        {
            // The handler is unsubscribed before any work, so an exception in Arrancar cannot make
            // it run again on every later Idle.
            App.Idle -= AlEstarLibre;
            if (_arrancado) return;
            _arrancado = true;
            try { Arrancar(); }
            catch (Exception ex) { Registro.Escribir("Error al arrancar: " + ex); }
        }

        /// <summary>
        /// El año de este AutoCAD a partir de la versión del programa; vacío si no se puede leer.
        /// </summary>
        private static string AnioAutoCad()
        {
            try
            {
                var v = App.Version;                       // 24.x, 25.x, 26.x… (AutoCAD 2025 es el 25.x)
                // Worked values: 24.0 → 2021, 24.3 → 2024, 25.0 → 2025, 25.1 → 2026, 26.0 → 2027,
                // 26.1 → 2028, 27.0 → 2029.
                int anio = v.Major == 24 ? 2021 + v.Minor
                         : v.Major == 25 ? 2025 + v.Minor
                         : 2027 + v.Minor + (v.Major - 26) * 2;
                return anio.ToString();
            }
            catch { return ""; }
        }

        private static void Mensaje(string texto)
        {
            // With no document open the text is dropped, and any error is swallowed.
            try { App.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(texto); } catch { }
        }

        // Si el diálogo de aviso falla, el texto va a la línea de comandos para que no se pierda.
        private static void Alerta(string texto)
        {
            try { App.ShowAlertDialog(Textos.T("titulo") + "\n\n" + texto); }
            catch { Mensaje("\n" + texto); }
        }

        // Con el bundle de desarrollo (BRIRENEX.AutoCAD.bundle) instalado saldría la misma pestaña BRIRENEX
        // dos veces; se mira en las dos carpetas ApplicationPlugins de AutoCAD.
        private static bool DesarrolloInstalado()
        {
            // Checks the per-user and the all-users ApplicationPlugins folders. A folder that
            // cannot be read counts as absent.
            foreach (var donde in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData })
                try { if (Directory.Exists(Path.Combine(Environment.GetFolderPath(donde), "Autodesk", "ApplicationPlugins", "BRIRENEX.AutoCAD.bundle"))) return true; }
                catch { }
            return false;
        }

        /// <summary>
        /// Order matters here. The server answer updates the state before a version is chosen, and
        /// the block check runs before loading. From step 5 on, the state is saved on every exit,
        /// so a denial date is not lost.
        /// </summary>
        private static void Arrancar()
        {
            // 0·Bundle de desarrollo presente: no se carga nada, para no duplicar pestaña.
            if (DesarrolloInstalado())
            {
                Registro.Escribir("BRIRENEX.AutoCAD.bundle (desarrollo) presente: el lanzador no carga nada.");
                Mensaje(Textos.T("desarrollo"));
                return;
            }

            // 1·El estado local.
            var estado = Actualizador.LeerEstado();

            // 2·La comprobación del servidor. Con licencia guardada no pide nada al usuario: si el
            //   servidor no responde a tiempo sigue todo con lo local.
            var licencia = Licencia.Cargar();
            bool licenciaNueva = false;
            if (licencia == null)
            {
                // The user is asked for a licence. Cancelling loads nothing and stores nothing.
                licencia = Licencia.Pedir(null);
                if (licencia == null) { Registro.Escribir("Sin licencia (cancelada): no se carga nada."); return; }
                licenciaNueva = true;
            }

            // The server is sent the pending next version, or the active one when there is no
            // next.
            var quererVersion = estado.Siguiente ?? estado.Activa;
            var consulta = Actualizador.Consultar(licencia, quererVersion, Rutas.Config.EsperaManifiestoMs);

            estado.UltimaComprobacion = DateTime.UtcNow.ToString("o");
            if (licenciaNueva)
            {
                // A new licence that the server denies is never saved. With no connection or no
                // package it is saved, because only a denial rules it out.
                if (consulta.Tipo == TipoConsulta.Denegada) { Alerta(Textos.T("denegadaNueva", consulta.Motivo)); return; }
                Licencia.Guardar(licencia);   // solo tras verla aceptada
            }

            switch (consulta.Tipo)
            {
                case TipoConsulta.Ok:
                    estado.DenegadaDesde = null;
                    estado.MotivoDenegada = null;
                    estado.VersionServidor = consulta.Manifiesto.Version;
                    // GraciaDias is replaced only when the server sends it. Otherwise the stored
                    // value, or the default 7 in Bloqueada, stays in force.
                    if (consulta.GraciaDias.HasValue) estado.GraciaDias = consulta.GraciaDias;
                    break;
                case TipoConsulta.Denegada:
                    // The date of the first denial is kept, so repeated denials do not move the
                    // start of the grace period.
                    if (estado.DenegadaDesde == null) estado.DenegadaDesde = DateTime.UtcNow.ToString("o");
                    estado.MotivoDenegada = consulta.Motivo;
                    if (consulta.GraciaDias.HasValue) estado.GraciaDias = consulta.GraciaDias;
                    break;
            }

            // 3·Si el servidor publica una versión y no hay nada válido de ella, bajarla:
            string requerida = null;
            if (consulta.Tipo == TipoConsulta.Ok)
            {
                var manifiesto = consulta.Manifiesto;
                // The published version is already valid locally, so there is nothing to download.
                if (Actualizador.Verificar(manifiesto.Version) != null)
                {
                    requerida = manifiesto.Version;
                }
                else if (!HayVersionLocal(estado))
                {
                    // With nothing local to fall back on, the wait is EsperaDescargaSegundos, 60 s
                    // by default.
                    Mensaje(Textos.T("descargando", manifiesto.Version));
                    var bajada = Actualizador.EmpezarDescarga(manifiesto);
                    // On a timeout or failure the download keeps running and becomes the next
                    // version when it completes.
                    if (bajada.Wait(TimeSpan.FromSeconds(Rutas.Config.EsperaDescargaSegundos)) && bajada.Result) requerida = manifiesto.Version;
                    else SiguienteAlAcabar(bajada, manifiesto.Version, estado);   // el arranque no la espera: la próxima vez
                }
                else
                {
                    // Ya hay una versión local: si salta el plazo, este arranque sigue con lo local
                    // y la descarga queda para la próxima vez, anunciada en la línea de comandos.
                    var bajada = Actualizador.EmpezarDescarga(manifiesto);
                    // A shorter wait applies here because a valid local version can be loaded
                    // instead.
                    if (bajada.Wait(TimeSpan.FromSeconds(EsperaConVersionSegundos)) && bajada.Result) requerida = manifiesto.Version;
                    else { SiguienteAlAcabar(bajada, manifiesto.Version, estado); Mensaje(Textos.T("segundoPlano", manifiesto.Version)); }
                }
            }

            // 4·Versión a cargar: la que el servidor pide (si ya estaba o se acaba de bajar) o, si
            //   no, la preferida del estado (la siguiente o la activa).
            Manifiesto versionCargada = null;
            // Order of preference is the version just required by the server, then the pending
            // next one, then the active one, then any other local folder. Empty entries are
            // skipped and the first one that verifies wins.
            foreach (var candidata in new[] { requerida, estado.Siguiente, estado.Activa }.Concat(Actualizador.VersionesLocales()))
            {
                if (string.IsNullOrEmpty(candidata)) continue;
                versionCargada = Actualizador.Verificar(candidata);
                if (versionCargada != null) break;
            }

            // 5·Bloqueo: licencia denegada más allá de los días de gracia.
            if (Bloqueada(estado, out var motivoBloqueo))
            {
                // The state is saved before the alert, so the denial date survives even though the
                // session stops here.
                Actualizador.GuardarEstado(estado);
                Registro.Escribir("Licencia BLOQUEADA: no se cargan las rutinas.");
                Alerta(motivoBloqueo);
                return;
            }

            if (versionCargada == null)
            {
                Actualizador.GuardarEstado(estado);
                // The alert depends on why there is nothing to load. The no-connection alert is
                // shown once, until a successful load resets AvisoSinRed.
                if (consulta.Tipo == TipoConsulta.Denegada)
                    Alerta(Textos.T("bloqueada", consulta.Motivo));
                else if (consulta.Tipo == TipoConsulta.SinPaquete)
                    Alerta(Textos.T("sinPublicar", Rutas.AnioAutoCad));
                else if (consulta.Tipo == TipoConsulta.SinConexion && !estado.AvisoSinRed)
                {
                    Alerta(Textos.T("primerArranqueSinRed"));
                    estado.AvisoSinRed = true;
                    Actualizador.GuardarEstado(estado);
                }
                else Alerta(Textos.T("sinVersionValida", Registro.Carpeta));
                return;
            }

            // 6·Cargar y poner en marcha.
            if (!CargarModulo(versionCargada)) { Actualizador.GuardarEstado(estado); return; }
            // Set only after the module has loaded, so VersionCargada stays empty if loading
            // failed.
            _cargado = versionCargada;

            // Computed before Anunciada is overwritten below.
            var nuevaVersionSinAnunciar = estado.Anunciada != versionCargada.Version;
            if (estado.Activa != versionCargada.Version)
            {
                // The previous active version is kept as Anterior, which keeps it out of cleanup.
                if (!string.IsNullOrEmpty(estado.Activa)) estado.Anterior = estado.Activa;
                estado.Activa = versionCargada.Version;
            }
            if (estado.Siguiente == versionCargada.Version) estado.Siguiente = null;
            estado.Anunciada = versionCargada.Version;
            estado.AvisoSinRed = false;
            Actualizador.GuardarEstado(estado);

            // The active, previous, next and currently downloading versions are kept. Other
            // versions are left to Limpiar.
            Actualizador.Limpiar(estado.Activa, estado.Anterior, estado.Siguiente, Actualizador.VersionEnDescarga);

            Registro.Escribir("Cargada la v" + versionCargada.Version + ".");
            // Las novedades se enseñan solo la primera vez que se carga cada versión.
            Mensaje(nuevaVersionSinAnunciar
                ? Textos.T("actualizado", versionCargada.Version, versionCargada.Notas(Textos.Espanol) ?? "")
                : Textos.T("cargada", versionCargada.Version));

            // The version is reported only when the server answered Ok on this startup.
            if (consulta.Tipo == TipoConsulta.Ok)
                Actualizador.InformarVersion(licencia, versionCargada.Version);
        }

        // Hay alguna versión en local, válida, que se puede cargar ya.
        private static bool HayVersionLocal(EstadoLocal estado)
        {
            // Uses the same candidates as step 4, minus the server's version, which the caller
            // handles.
            return new[] { estado.Siguiente, estado.Activa }.Concat(Actualizador.VersionesLocales())
                .Any(v => !string.IsNullOrEmpty(v) && Actualizador.Verificar(v) != null);
        }

        // La descarga sigue hasta el final y, si acaba bien, la versión queda como siguiente
        // para el próximo arranque, salvo que ya sea la activa.
        private static void SiguienteAlAcabar(Task<bool> tarea, string version, EstadoLocal enArranque)
        {
            // This may run before or after Arrancar saves. Under the state lock it re-reads the
            // state and also marks the copy held by Arrancar, so neither save undoes the other. A
            // failed or cancelled download changes nothing.
            tarea.ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result)
                {
                    lock (Actualizador.CerrojoEstado)
                    {
                        var e = Actualizador.LeerEstado();
                        if (e.Activa != version) { e.Siguiente = version; Actualizador.GuardarEstado(e); }
                        if (enArranque.Activa != version) enArranque.Siguiente = version;
                    }
                }
            });
        }

        /// <summary>
        /// Worked numbers: a denial 3 days ago with GraciaDias 7 is not blocked, while one 7 or
        /// more days ago is. A negative value counts as 0, which blocks at once. A missing date, or
        /// one that does not parse, never blocks.
        /// </summary>
        private static bool Bloqueada(EstadoLocal estado, out string motivo)
        {
            motivo = "";
            if (string.IsNullOrEmpty(estado.DenegadaDesde)) return false;
            if (!DateTime.TryParse(estado.DenegadaDesde, null, DateTimeStyles.RoundtripKind, out var t)) return false;
            int gracia = Math.Max(0, estado.GraciaDias ?? 7);
            if ((DateTime.UtcNow - t.ToUniversalTime()).TotalDays < gracia) return false;
            motivo = Textos.T("bloqueada", estado.MotivoDenegada ?? "");
            return true;
        }

        // Cada versión tiene su propia carpeta: sus dependencias se resuelven desde ella.
        private static bool CargarModulo(Manifiesto m)
        {
            var carpeta = Actualizador.CarpetaVersion(m.Version);
            // Manifest paths may use '/', which is turned into Windows separators.
            var ensamblado = Path.Combine(carpeta, m.Dll.Replace('/', '\\'));
            try
            {
                var contexto = AssemblyLoadContext.GetLoadContext(typeof(Aplicacion).Assembly) ?? AssemblyLoadContext.Default;
                // Dependencies that the launcher's load context cannot find are looked up by
                // simple name in the version folder. Returning null lets resolution fail as usual.
                contexto.Resolving += (ctx, nombre) =>
                {
                    try
                    {
                        var candidata = Path.Combine(carpeta, nombre.Name + ".dll");
                        return File.Exists(candidata) ? ctx.LoadFromAssemblyPath(candidata) : null;
                    }
                    catch { return null; }
                };
                // Any exception while loading shows an alert and returns false, leaving the
                // version unloaded.
                PonerEnMarcha(contexto.LoadFromAssemblyPath(ensamblado));
                return true;
            }
            catch (Exception ex)
            {
                Registro.Escribir("No se pudo cargar el modulo v" + m.Version + ": " + ex);
                Alerta(Textos.T("errorModulo", m.Version, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Registra los métodos con <c>[CommandMethod]</c> del módulo cargado: si el comando ya
        /// existe no se toca, y si no se registra con <c>Utils.AddCommand</c>. Después llama al
        /// <c>Initialize</c> del módulo.
        /// </summary>
        private static void PonerEnMarcha(Assembly ensamblado)
        {
            Type[] tipos;
            // If some types cannot be loaded, the ones that did load are still scanned.
            try { tipos = ensamblado.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { tipos = ex.Types.Where(t => t != null).ToArray(); }

            // DeclaredOnly means each method is seen once, in the type that declares it.
            int yaExistian = 0, registrados = 0, conError = 0;
            foreach (var tipo in tipos)
            foreach (var metodo in tipo.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                CommandMethodAttribute atributo;
                try { atributo = metodo.GetCustomAttribute<CommandMethodAttribute>(); }
                catch { continue; }
                if (atributo == null || string.IsNullOrEmpty(atributo.GlobalName)) continue;
                // A command that already exists is left untouched and counted.
                if (Utils.IsCommandDefined(atributo.GlobalName)) { yaExistian++; continue; }
                try
                {
                    // Without a GroupName the command goes into the group "BRIRENEX". GlobalName
                    // serves as both the global and the local name.
                    Utils.AddCommand(string.IsNullOrEmpty(atributo.GroupName) ? "BRIRENEX" : atributo.GroupName,
                        atributo.GlobalName, atributo.GlobalName, atributo.Flags,
                        new CommandCallback(() => Invocar(metodo)));
                    registrados++;
                }
                catch (Exception ex)
                {
                    conError++;
                    Registro.Escribir("No se pudo registrar " + atributo.GlobalName + ": " + ex.Message);
                }
            }
            Registro.Escribir("Comandos: " + yaExistian + " ya registrados por AutoCAD, " + registrados + " registrados por el lanzador" + (conError > 0 ? ", " + conError + " con error" : "") + ".");

            // 'Initialize' del módulo: la clase del atributo [ExtensionApplication] del ensamblado
            // o, si no se puede leer, la única clase que implementa IExtensionApplication.
            try
            {
                var clase = ClaseDeArranque(ensamblado, tipos);
                if (clase == null) { Registro.Escribir("El módulo no tiene ninguna clase IExtensionApplication."); return; }
                ((IExtensionApplication)Activator.CreateInstance(clase, true)).Initialize();
                Registro.Escribir("Initialize del módulo llamado por el lanzador.");
            }
            catch (Exception ex)
            {
                // Activator.CreateInstance accepts a non-public constructor here. A constructor
                // exception arrives wrapped in TargetInvocationException, so the inner exception
                // is logged.
                var raiz = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                Registro.Escribir("Initialize del módulo con error: " + raiz);
            }
        }

        private static Type ClaseDeArranque(Assembly ensamblado, Type[] tipos)
        {
            try
            {
                var atributo = ensamblado.GetCustomAttribute<ExtensionApplicationAttribute>();
                if (atributo?.Type != null) return atributo.Type;
            }
            catch (Exception ex)
            {
                Registro.Escribir("[ExtensionApplication] ilegible (" + ex.GetType().Name + "): se busca la clase que implementa IExtensionApplication.");
            }
            // When the attribute gives nothing, exactly one concrete IExtensionApplication class
            // is required. Zero or several means no Initialize is called.
            var candidatas = tipos.Where(t => t.IsClass && !t.IsAbstract && typeof(IExtensionApplication).IsAssignableFrom(t)).ToList();
            if (candidatas.Count == 1) return candidatas[0];
            Registro.Escribir("Clases IExtensionApplication encontradas: " + candidatas.Count + ".");
            return null;
        }

        // Una sola instancia por clase para los comandos de instancia; los fallos se escriben con la causa real.
        private static readonly Dictionary<Type, object> Instancias = new Dictionary<Type, object>();

        /// <summary>
        /// Instance commands share one object per declaring type, created on first use, so its
        /// fields persist between runs. Errors go to the log with the inner exception and never
        /// reach AutoCAD.
        /// </summary>
        private static void Invocar(MethodInfo metodo)
        {
            try
            {
                object destino = null;
                if (!metodo.IsStatic)
                {
                    var tipo = metodo.DeclaringType;
                    if (!Instancias.TryGetValue(tipo, out destino)) { destino = Activator.CreateInstance(tipo, true); Instancias[tipo] = destino; }
                }
                metodo.Invoke(destino, null);
            }
            catch (Exception ex)
            {
                var raiz = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                Registro.Escribir("Error en el comando " + metodo.Name + ": " + raiz);
                Mensaje("\nBRIRENEX: " + raiz.Message);
            }
        }
    }
}
