using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BRIRENEX.Contrato;

namespace BRIRENEX.Launcher
{
    /// <summary>
    /// El actualizador: consulta, descarga, comprueba y guarda los paquetes.
    ///
    /// Tres garantias, por encima de todo:
    ///   1) Nunca substituimos una carpeta de version: cada version es su carpeta y cambiar de
    ///      version es apuntar a otra. Asi, si alguien esta dentro de la rutina, nada se le mueve.
    ///   2) Nunca activamos una version sin comprobarla entera contra el manifiesto
    ///      (tamano + SHA-256 de cada archivo). Una descarga a medias o manipulada se descarta.
    ///   3) Sin conexion, ni una licencia denegada, ni un servidor caido, abrimos lo que tengamos:
    ///      el usuario puede estar en mitad de un plano.
    /// </summary>
    internal static class Actualizador
    {
        private const string ArchivoManifiesto = "manifiesto.dat";
        private const string ArchivoEstado = "estado.json";
        /// <summary>Entropia del DPAPI: una cadena fija nuestra. Es ofuscacion local, no secreto.</summary>
        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("BRIRENEX.Launcher/manifiesto/v1");

        private static readonly Regex VersionValida = new Regex(@"^[0-9]+\.[0-9]+\.[0-9]+([\-+][0-9A-Za-z.\-]+)?$");
        private static readonly string[] Ejecutables = new string[] { ".dll", ".exe" };
        /// <summary>
        /// One lock guards both the download slot and estado.json.
        /// </summary>
        internal static readonly object CerrojoEstado = new object();
        private static readonly HttpClient Http = CrearHttp();

        /// <summary>La descarga que hay en curso (o la ultima), y su version.</summary>
        public static Task<bool> DescargaEnCurso { get; private set; }
        public static string VersionEnDescarga { get; private set; }

        private static HttpClient CrearHttp()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            HttpClient cliente = new HttpClient();
            // The download may take up to 15 minutes, beyond HttpClient's default 100-second
            // timeout.
            cliente.Timeout = System.Threading.Timeout.InfiniteTimeSpan; // el de cada peticion va en su CancellationToken
            cliente.DefaultRequestHeaders.UserAgent.ParseAdd("BRIRENEX-Launcher/" + Rutas.VersionLanzador);
            return cliente;
        }

        private static void Cabeceras(HttpRequestMessage m, LicenciaGuardada lic, string versionLocal)
        {
            m.Headers.Add("X-BRIRENEX-Correo", lic.Correo ?? "");
            m.Headers.Add("X-BRIRENEX-Clave", lic.Clave ?? "");
            m.Headers.Add("X-BRIRENEX-Equipo", Licencia.Equipo());
            m.Headers.Add("X-BRIRENEX-Producto", Rutas.Producto);
            m.Headers.Add("X-BRIRENEX-Version", versionLocal ?? "");
            m.Headers.Add("X-BRIRENEX-Lanzador", Rutas.VersionLanzador);
            m.Headers.Add("X-BRIRENEX-Contrato", VersionContrato.Numero.ToString());
        }

        // ------------------------------------------------------------------ consulta

        /// <summary>Consulta el servidor (bloqueante, con espera maxima).</summary>
        public static Consulta Consultar(LicenciaGuardada lic, string versionLocal, int esperaMs)
        {
            try
            {
                // Runs on the thread pool so that blocking here from the UI thread cannot deadlock
                // on the Windows Forms synchronization context. Any exception, including
                // cancellation after esperaMs, becomes SinConexion below.
                return Task.Run(() => ConsultarAsync(lic, versionLocal, esperaMs)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Registro.Escribir("Manifiesto: sin respuesta (" + ex.GetType().Name + ": " + ex.Message + ")");
                return new Consulta { Tipo = TipoConsulta.SinConexion, Motivo = ex.Message };
            }
        }

        private static async Task<Consulta> ConsultarAsync(LicenciaGuardada lic, string versionLocal, int esperaMs)
        {
            // The package name is fixed and must match the one ProblemaManifiesto requires.
            string url = Rutas.Config.Servidor + "/api/rutinas/manifest?canal=" + Uri.EscapeDataString(Rutas.Canal) + "&paquete=" + Uri.EscapeDataString(Rutas.Paquete);
            using (CancellationTokenSource cts = new CancellationTokenSource(esperaMs))
            using (HttpRequestMessage peticion = new HttpRequestMessage(HttpMethod.Get, url))
            {
                Cabeceras(peticion, lic, versionLocal);
                using (HttpResponseMessage resp = await Actualizador.Http.SendAsync(peticion, cts.Token).ConfigureAwait(false))
                {
                    // The body is read before the status check because error responses carry a
                    // RespuestaError with motivo and gracia_dias.
                    byte[] datos = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        Manifiesto m = Json.Leer<Manifiesto>(datos);
                        string malo = ProblemaManifiesto(m);
                        if (malo != null)
                        {
                            Registro.Escribir("Manifiesto rechazado: " + malo);
                            return new Consulta { Tipo = TipoConsulta.SinConexion, Motivo = malo }; // forma invalida: no es culpa de la licencia
                        }
                        Registro.Escribir("Manifiesto: " + m.Canal + " v" + m.Version + " (" + m.Archivos.Count + " archivos).");
                        return new Consulta { Tipo = TipoConsulta.Ok, Manifiesto = m, GraciaDias = m.GraciaDias };
                    }

                    RespuestaError re = null;
                    try { re = Json.Leer<RespuestaError>(datos); } catch { }
                    // Uses motivo, then error, then text like "HTTP 503" when the body is empty or
                    // not JSON.
                    string motivo = (re != null ? (re.Motivo ?? re.Error) : null) ?? ("HTTP " + (int)resp.StatusCode);
                    if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        Registro.Escribir("Manifiesto: licencia denegada (" + (int)resp.StatusCode + "): " + motivo);
                        return new Consulta { Tipo = TipoConsulta.Denegada, Motivo = motivo, GraciaDias = re != null ? re.GraciaDias : null };
                    }
                    if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        Registro.Escribir("Manifiesto: no hay paquete publicado para " + Rutas.Canal + ".");
                        return new Consulta { Tipo = TipoConsulta.SinPaquete, Motivo = motivo };
                    }
                    Registro.Escribir("Manifiesto: error del servidor " + (int)resp.StatusCode + ": " + motivo);
                    // Every other status, 5xx included, counts as SinConexion, so the local
                    // version still opens.
                    return new Consulta { Tipo = TipoConsulta.SinConexion, Motivo = motivo };
                }
            }
        }

        /// <summary>Comprueba que el manifiesto que nos han servido es el que debe ser antes de fiarnos lo mas minimo.</summary>
        private static string ProblemaManifiesto(Manifiesto m)
        {
            if (m == null) { return "vacio"; }
            if (!string.Equals(m.Paquete, Rutas.Paquete, StringComparison.OrdinalIgnoreCase))
                return "paquete " + m.Paquete + " en vez de " + Rutas.Paquete;
            // The version becomes a folder name in CarpetaVersion, so only forms like "1.4.2" or
            // "1.4.2-beta.1" pass.
            if (string.IsNullOrEmpty(m.Version) || !VersionValida.IsMatch(m.Version)) return "version no valida '" + m.Version + "'";
            // Must equal the contract number sent in the X-BRIRENEX-Contrato header.
            if (m.Contrato != VersionContrato.Numero)
                return "el paquete usa el contrato " + m.Contrato + " y este lanzador el " + VersionContrato.Numero + ": hay que reinstalar el lanzador";
            if (m.Archivos == null || m.Archivos.Count == 0) return "sin archivos";
            // The DLL path must match a listed path exactly as written, slashes included, ignoring
            // case.
            if (string.IsNullOrEmpty(m.Dll) || !m.Archivos.Exists(a => string.Equals(a.Ruta, m.Dll, StringComparison.OrdinalIgnoreCase)))
                return "la DLL de rutinas no esta en la lista";
            foreach (ArchivoManifiesto a in m.Archivos)
            {
                if (RutaRelativaSegura(a.Ruta) == null) return "ruta no valida: " + a.Ruta;
                // Only the length is checked here: 64 hex characters for 32 bytes. Case does not
                // matter, because ComprobarCarpeta ignores it.
                if (string.IsNullOrEmpty(a.Sha256) || a.Sha256.Length != 64) return "sin SHA-256: " + a.Ruta;
                // Rejected at any depth, because only the file name is compared.
                if (string.Equals(Path.GetFileName(a.Ruta), "BRIRENEX.Contrato.dll", StringComparison.OrdinalIgnoreCase))
                    return "el paquete no puede traer BRIRENEX.Contrato.dll";
            }
            return null;
        }

        /// <summary>Le dice al servidor que version tiene activa.</summary>
        public static void InformarVersion(LicenciaGuardada lic, string version)
        {
            // Not awaited. The caller continues at once, and any failure, the 10-second timeout
            // included, is only logged.
            Task.Run(async () =>
            {
                try
                {
                    string cuerpo = "{\"canal\":\"" + Rutas.Canal + "\",\"paquete\":\"" + Rutas.Paquete + "\",\"version\":\"" + version + "\"}";
                    using (CancellationTokenSource cts = new CancellationTokenSource(10000))
                    using (HttpRequestMessage peticion = new HttpRequestMessage(HttpMethod.Post, Rutas.Config.Servidor + "/api/rutinas/estado"))
                    {
                        Cabeceras(peticion, lic, version);
                        peticion.Content = new StringContent(cuerpo, Encoding.UTF8, "application/json");
                        // The response is disposed unread. Its status is not examined.
                        using (await Actualizador.Http.SendAsync(peticion, cts.Token).ConfigureAwait(false)) { }
                    }
                }
                catch (Exception ex) { Registro.Escribir("No se pudo informar la version: " + ex.Message); }
            });
        }

        // ------------------------------------------------------------------ descarga

        /// <summary>
        /// Arranca la descarga de una version en segundo plano (o devuelve la que ya hay en curso).
        /// </summary>
        public static Task<bool> EmpezarDescarga(Manifiesto m, Action<long, long> progreso = null)
        {
            // Same lock as estado.json, so the check-and-start below is atomic among threads of
            // this process.
            lock (CerrojoEstado)
            {
                // Si ya se esta descargando esta misma version, no se empieza otra que pisaria su extraccion.
                if (DescargaEnCurso != null && !DescargaEnCurso.IsCompleted && VersionEnDescarga == m.Version)
                    return DescargaEnCurso;
                // For a different version, the previous download keeps running in its own
                // temporary folder. DescargaEnCurso now tracks only the new one.
                VersionEnDescarga = m.Version;
                DescargaEnCurso = Task.Run(() => Descargar(m, progreso));
                return DescargaEnCurso;
            }
        }

        private static async Task<bool> Descargar(Manifiesto m, Action<long, long> progreso)
        {
            // Eight hex characters of a fresh GUID give each download, in this process or another,
            // its own ZIP and folder. Limpiar finds leftovers by the "_descarga_" prefix.
            string nombre = Guid.NewGuid().ToString("N").Substring(0, 8);
            string zip = Path.Combine(Rutas.CarpetaPaquete, "_descarga_" + nombre + ".zip");
            string temporal = Path.Combine(Rutas.CarpetaPaquete, "_descarga_" + nombre); // mismo disco
            Stopwatch reloj = Stopwatch.StartNew();
            try
            {
                Directory.CreateDirectory(Rutas.CarpetaPaquete);
                Registro.Escribir("Descargando v" + m.Version + " (" + m.ZipTamano + " bytes)...");

                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMinutes(15)))
                {
                    using (HttpResponseMessage resp = await Http.GetAsync(m.ZipUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            Registro.Escribir("Descarga rechazada: HTTP " + (int)resp.StatusCode);
                            return false;
                        }
                        // Used only for progress: Content-Length if sent, otherwise the announced
                        // size, which may be 0.
                        long total = resp.Content.Headers.ContentLength ?? m.ZipTamano;
                        using (Stream origen = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream destino = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[81920];
                            long leido = 0;
                            int n;
                            while ((n = await origen.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false)) > 0)
                            {
                                await destino.WriteAsync(buffer, 0, n, cts.Token).ConfigureAwait(false);
                                leido += n;
                                // Allows up to 1024 bytes beyond the announced size. With
                                // ZipTamano 5000000 it stops once more than 5001024 bytes have
                                // arrived. A ZipTamano of 0 turns the cap off.
                                if (m.ZipTamano > 0 && leido > m.ZipTamano + 1024) // se ha pasado el tope: no seguimos recibiendo
                                    throw new InvalidDataException("el ZIP es mas grande de lo anunciado");
                                // Exceptions from the progress callback are swallowed so a UI
                                // error cannot abort the download.
                                try
                                {
                                    if (progreso != null) { progreso(leido, total); }
                                }
                                catch { }
                            }
                        }
                    }
                }

                // ComprobarCarpeta runs only after a clean extraction. A listed file that the ZIP
                // lacks is caught there.
                string problema = Extraer(zip, temporal, m);
                if (problema == null) { problema = ComprobarCarpeta(temporal, m); }
                if (problema != null)
                {
                    Registro.Escribir("Descarga v" + m.Version + " DESCARTADA: " + problema);
                    return false; // lo temporal se limpia al salir. Lo que hubiera en CarpetaPaquete no se toca.
                }

                // Copia lo que vamos a jurar y lo protegemos con la misma entropia que el resto.
                Manifiesto copia = Copia(m);
                // Verificar decrypts with these same Entropia bytes. Changing them makes every
                // installed manifest unreadable, and Verificar then deletes those folders.
                byte[] cifrado = Dpapi.Cifrar(Json.Escribir(copia), Actualizador.Entropia);
                // Written only after ComprobarCarpeta passes, so it is not among the checked
                // files. RutaRelativaSegura refuses a top-level manifiesto.dat, so the package
                // cannot bring its own.
                File.WriteAllBytes(Path.Combine(temporal, ArchivoManifiesto), cifrado);

                // Si la carpeta de esta version ya existe y pasa la comprobacion, otra instancia la ha
                // descargado a la vez y nos vale. Si no la pasa, se borra y se coloca esta.
                string destinoVersion = CarpetaVersion(m.Version);
                // Verificar already deletes an invalid folder. BorrarCarpeta below does nothing if
                // it is gone.
                if (Directory.Exists(destinoVersion))
                {
                    if (Verificar(m.Version) != null)
                    {
                        Registro.Escribir("v" + m.Version + " ya estaba lista (otro Revit la descargo a la vez).");
                        return true;
                    }
                    BorrarCarpeta(destinoVersion);
                }
                // Directory.Move is a rename within one volume, which is why the temporary folder
                // sits in CarpetaPaquete. If another instance created the destination after the
                // check above, Move throws, this attempt returns false and finally removes the
                // temporary copy.
                Directory.Move(temporal, destinoVersion);

                Registro.Escribir("v" + m.Version + " descargada y comprobada en " + reloj.Elapsed.TotalSeconds.ToString("0.0") + " s.");
                return true;
            }
            catch (Exception ex)
            {
                Registro.Escribir("Descarga v" + m.Version + " fallida: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
            finally
            {
                // Runs on every exit path. After a successful Move the temporary folder no longer
                // exists, so only the ZIP is removed.
                try { if (File.Exists(zip)) { File.Delete(zip); } } catch { }
                try { if (Directory.Exists(temporal)) { BorrarCarpeta(temporal); } } catch { }
            }
        }

        /// <summary>Copia del manifiesto que se guarda con la version: sin la URL del ZIP (ya no hace falta).</summary>
        private static Manifiesto Copia(Manifiesto m)
        {
            return new Manifiesto { Canal = m.Canal, Paquete = m.Paquete, Version = m.Version, Contrato = m.Contrato, Dll = m.Dll, NotasEs = m.NotasEs, NotasEn = m.NotasEn, UrlNotas = m.UrlNotas, Archivos = m.Archivos, ZipUrl = null, ZipTamano = m.ZipTamano };
        }

        /// <summary>Extrae el ZIP en la carpeta temporal. Solo archivos que el manifiesto nombra, y nunca fuera.</summary>
        private static string Extraer(string zip, string carpeta, Manifiesto m)
        {
            // Keys use forward slashes, so "lib\a.dll" in the manifest matches the ZIP entry
            // "lib/a.dll".
            HashSet<string> previstos = new HashSet<string>(m.Archivos.ConvertAll(a => Normalizar(a.Ruta)), StringComparer.OrdinalIgnoreCase);
            // The trailing separator stops a sibling such as "_descarga_ab12cd34x" from passing
            // the StartsWith test below.
            string raiz = Path.GetFullPath(carpeta) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(carpeta);

            using (ZipArchive archivo = ZipFile.OpenRead(zip))
            {
                foreach (ZipArchiveEntry e in archivo.Entries)
                {
                    // Directory entries have an empty Name.
                    if (string.IsNullOrEmpty(e.Name)) { continue; } // carpeta
                    string ruta = RutaRelativaSegura(e.FullName);
                    if (ruta == null) { return "entrada con ruta no valida: " + e.FullName; }
                    // One unlisted entry aborts the whole extraction, not just that file.
                    if (!previstos.Contains(Normalizar(ruta))) { return "archivo que no esta en el manifiesto: " + e.FullName; }
                    string destino = Path.GetFullPath(Path.Combine(carpeta, ruta));
                    if (!destino.StartsWith(raiz, StringComparison.OrdinalIgnoreCase)) { return "ruta fuera de la carpeta: " + e.FullName; }
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    // Overwrite lets a repeated entry keep its last copy. The hash check
                    // afterwards decides whether that copy is accepted.
                    e.ExtractToFile(destino, true);
                }
            }
            return null;
        }

        /// <summary>Tamaño + SHA-256 de cada archivo, y ningun DLL/EXE fuera de la lista. Null si todo cuadra.</summary>
        private static string ComprobarCarpeta(string carpeta, Manifiesto m)
        {
            foreach (ArchivoManifiesto a in m.Archivos)
            {
                string ruta = Path.Combine(carpeta, RutaRelativaSegura(a.Ruta));
                FileInfo info = new FileInfo(ruta);
                if (!info.Exists) { return "falta " + a.Ruta; }
                // Size is compared first, so a file of the wrong length is rejected without
                // hashing it.
                if (info.Length != a.Tamano) { return "tamaño distinto en " + a.Ruta; }
                if (!string.Equals(Sha256(ruta), a.Sha256, StringComparison.OrdinalIgnoreCase)) { return "SHA-256 distinto en " + a.Ruta; }
            }
            // una DLL que el manifiesto no nombra es una DLL que nadie ha jurado: no se carga
            HashSet<string> previstos = new HashSet<string>(m.Archivos.ConvertAll(a => Normalizar(a.Ruta)), StringComparer.OrdinalIgnoreCase);
            // TrimEnd plus one separator gives the same prefix whether or not carpeta ends in one,
            // so Substring yields the path relative to it.
            string raiz = Path.GetFullPath(carpeta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string ruta in Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories))
            {
                // Only .dll and .exe are checked. Other unlisted files, manifiesto.dat included,
                // are allowed.
                if (!Array.Exists(Ejecutables, e => e == Path.GetExtension(ruta).ToLowerInvariant())) { continue; }
                string relativa = Normalizar(Path.GetFullPath(ruta).Substring(raiz.Length));
                if (!previstos.Contains(relativa)) { return "DLL/EXE que no esta en el manifiesto: " + relativa; }
            }
            return null;
        }

        // ------------------------------------------------------------------ lo instalado

        public static string CarpetaVersion(string version)
        {
            return Path.Combine(Rutas.CarpetaPaquete, version);
        }

        /// <summary>
        /// Comprueba de nuevo una version instalada (tamaño + SHA-256 contra el manifiesto que se
        /// guardo con ella). Si no cuadra, la descartamos: no la cargamos, y se vuelve a pedir.
        /// Null si no existe o no es valida.
        /// </summary>
        public static Manifiesto Verificar(string version)
        {
            // Checked before the string becomes a path, so a value from estado.json cannot name
            // anything but a version folder.
            if (string.IsNullOrEmpty(version) || !VersionValida.IsMatch(version)) { return null; }
            string carpeta = CarpetaVersion(version);
            if (!Directory.Exists(carpeta)) { return null; }
            try
            {
                Manifiesto m = Json.Leer<Manifiesto>(Dpapi.Descifrar(File.ReadAllBytes(Path.Combine(carpeta, Actualizador.ArchivoManifiesto)), Actualizador.Entropia));
                // Ordinal comparison: the stored version must match the folder name exactly.
                if (m == null || m.Version != version)
                    throw new InvalidDataException("manifiesto de otra version");
                string problema = ComprobarCarpeta(carpeta, m);
                if (problema == null) { return m; }
                Registro.Escribir("v" + version + " local NO VALIDA (" + problema + "): no se carga.");
            }
            catch (Exception ex)
            {
                Registro.Escribir("v" + version + " local NO VALIDA (" + ex.Message + "): no se carga.");
            }
            // Reached on any failure. A folder still in use may not delete; the error is ignored
            // and null is still returned.
            try { BorrarCarpeta(carpeta); } catch { }
            return null;
        }

        /// <summary>Las carpetas de version que hay, de la mas nueva a la mas antigua.</summary>
        public static List<string> VersionesLocales()
        {
            if (!Directory.Exists(Rutas.CarpetaPaquete)) { return new List<string>(); }
            return Directory.GetDirectories(Rutas.CarpetaPaquete)
                .Select(d => Path.GetFileName(d))
                .Where(v => VersionValida.IsMatch(v))
                .OrderByDescending(v => Orden(v))
                .ToList();
        }

        public static Version Orden(string version)
        {
            Version v;
            // The pre-release or build suffix is dropped, so "1.2.0-beta" and "1.2.0" compare
            // equal. An unparseable value becomes 0.0 and sorts last.
            if (!Version.TryParse(Regex.Replace(version ?? "", @"[\-+].*$", ""), out v)) { return new Version(0, 0); }
            return v;
        }

        /// <summary>Borra las carpetas de versión que sobran y las descargas a medio hacer caducadas.</summary>
        public static void Limpiar(params string[] conservar)
        {
            try
            {
                HashSet<string> guardar = new HashSet<string>(conservar, StringComparer.OrdinalIgnoreCase);
                // Null or empty names are ignored.
                guardar.RemoveWhere(v => string.IsNullOrEmpty(v));
                foreach (string v in VersionesLocales())
                {
                    if (guardar.Contains(v)) { continue; }
                    // A folder in use fails to delete. It is logged and tried again on the next
                    // call.
                    try { BorrarCarpeta(CarpetaVersion(v)); Registro.Escribir("Borrada la v" + v + " antigua."); }
                    catch (Exception ex) { Registro.Escribir("No se pudo borrar la v" + v + " (¿en uso?): " + ex.Message); }
                }
                foreach (string ruta in Directory.GetFileSystemEntries(Rutas.CarpetaPaquete, "_descarga_*"))
                {
                    if (DateTime.Now - File.GetLastWriteTime(ruta) < TimeSpan.FromDays(1)) { continue; } // puede ser de otra descarga en curso
                    try { if (Directory.Exists(ruta)) { BorrarCarpeta(ruta); } else { File.Delete(ruta); } } catch { }
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------ estado

        public static EstadoLocal LeerEstado()
        {
            lock (CerrojoEstado)
            {
                try
                {
                    string ruta = Path.Combine(Rutas.CarpetaPaquete, ArchivoEstado);
                    // An empty file yields null from Json.Leer and so defaults. Unreadable content
                    // is logged and also yields defaults.
                    if (File.Exists(ruta)) { return Json.Leer<EstadoLocal>(File.ReadAllBytes(ruta)) ?? new EstadoLocal(); }
                }
                catch (Exception ex) { Registro.Escribir("estado.json no valido: " + ex.Message); }
                return new EstadoLocal();
            }
        }

        /// <summary>Escrita atomica: nunca deja un estado.json a medias si el proceso cae a mitad.</summary>
        public static void GuardarEstado(EstadoLocal estado)
        {
            lock (CerrojoEstado)
            {
                try
                {
                    Directory.CreateDirectory(Rutas.CarpetaPaquete);
                    string ruta = Path.Combine(Rutas.CarpetaPaquete, ArchivoEstado);
                    // The random suffix stops two writers from sharing one temporary file.
                    string temporal = ruta + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp";
                    File.WriteAllBytes(temporal, Json.Escribir(estado));
                    // File.Replace puts the new file in place in one step, so another instance never
                    // finds estado.json missing; File.Move only for the first save.
                    if (File.Exists(ruta)) { File.Replace(temporal, ruta, null); }
                    else { File.Move(temporal, ruta); }
                }
                catch (Exception ex) { Registro.Escribir("No se pudo guardar estado.json: " + ex.Message); }
            }
        }

        // ------------------------------------------------------------------ utilidades

        public static string Sha256(string ruta)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Lowercase hex without dashes, 64 characters.
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Both "lib\a.dll" and "/lib/a.dll" become "lib/a.dll".
        /// </summary>
        private static string Normalizar(string ruta) { return (ruta ?? "").Replace('\\', '/').TrimStart('/'); }

        /// <summary>La ruta relativa si es segura ("a/b"), o null si intenta salirse o es absoluta.</summary>
        private static string RutaRelativaSegura(string ruta)
        {
            if (string.IsNullOrWhiteSpace(ruta)) { return null; }
            string r = ruta.Replace('/', '\\');
            // The ":" test also rules out drive-relative forms like "C:a.dll" and alternate data
            // streams like "a.dll:x".
            if (Path.IsPathRooted(r) || r.Contains(":")) { return null; }
            string[] partes = r.Split('\\');
            // Empty parts reject leading, trailing and doubled separators, as in "a//b".
            if (Array.Exists(partes, p => p == ".." || p == "." || p.Length == 0)) { return null; }
            if (r.IndexOfAny(Path.GetInvalidPathChars()) >= 0) { return null; }
            if (string.Equals(partes[0], ArchivoManifiesto, StringComparison.OrdinalIgnoreCase)) { return null; } // nunca nos traemos el nuestro
            // Returned with backslashes. Callers pass it to Path.Combine or Normalizar.
            return r;
        }

        private static void BorrarCarpeta(string carpeta)
        {
            if (!Directory.Exists(carpeta)) { return; }
            // quita los atributos de solo lectura para poder borrarlo entero
            foreach (string f in Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories))
            {
                // A recursive Directory.Delete fails on read-only files.
                File.SetAttributes(f, FileAttributes.Normal);
            }
            Directory.Delete(carpeta, true);
        }
    }
}
