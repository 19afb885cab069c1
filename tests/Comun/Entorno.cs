using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using BRIRENEX.Launcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIRENEX.Pruebas
{
    /// <summary>
    /// Lo que comparten las pruebas de un lanzador: una casa temporal (HOME, XDG_*), lanzador.json
    /// junto al lanzador apuntando al servidor stand-in (que siempre deniega, con 7 días de gracia)
    /// y los paquetes que sirve.
    /// </summary>
    internal static class Entorno
    {
        public static string Casa { get; private set; }
        public static string Zips => Path.Combine(Casa, "zips");
        public static string Servidor { get; private set; }
        public static string CarpetaRutinas => Path.Combine(Path.GetDirectoryName(typeof(Entorno).Assembly.Location), "rutinas");

#if Revit_Tests
        public const int Puerto = 18701;
#elif AutoCAD_Tests
        public const int Puerto = 18702;
#else
        public const int Puerto = 18703;
#endif

        public static void Preparar()
        {
            if (Casa != null) return;
            Casa = Path.Combine(Path.GetTempPath(), "brirenex-pruebas-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("HOME", Casa);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Casa, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Casa, "roaming"));
            // Sin pantalla, un diálogo falla en Windows Forms en vez de esperar a nadie.
            Environment.SetEnvironmentVariable("DISPLAY", null);
            Directory.CreateDirectory(Zips);
            Servidor = "http://127.0.0.1:" + Puerto;
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(Rutas.RutaLanzador), "lanzador.json"),
                "{\"servidor\":\"" + Servidor + "\",\"espera_manifiesto_ms\":5000}");
            global::Servidor.Servidor.Arrancar(Puerto, Zips, 7);
            Assert.Equal(Servidor, Rutas.Config.Servidor);
        }

        /// <summary>El manifiesto de un paquete de la carpeta, publicado en el servidor stand-in.</summary>
        public static Manifiesto Publicar(string carpeta, string version)
            => Json.Leer<Manifiesto>(global::Paquete.Paquete.Empaquetar(carpeta, version, Rutas.Paquete, Zips, Servidor));

        /// <summary>Detrás de la licencia: la descarga la arranca la prueba con el Actualizador del lanzador.</summary>
        public static void Instalar(string carpeta, string version)
        {
            if (Actualizador.Verificar(version) == null)
                Assert.True(Actualizador.EmpezarDescarga(Publicar(carpeta, version)).Result);
        }

        /// <summary>Antes de arrancar el lanzador: la v1.0.0 del módulo descargada detrás de la licencia, la denegación
        /// de hace tantos días (null: ninguna) y la licencia del instalador.</summary>
        public static void AntesDeArrancar(int? diasDenegada)
        {
            Instalar(CarpetaRutinas, "1.0.0");
            Denegada(diasDenegada);
            LicenciaInstalador();
        }

        /// <summary>licencia_instalador.json como lo deja el instalador.</summary>
        public static void LicenciaInstalador(string correo = "ana@estudio.es", string clave = "ab-12")
        {
            Directory.CreateDirectory(Rutas.CarpetaRoaming);
            File.WriteAllText(Path.Combine(Rutas.CarpetaRoaming, "licencia_instalador.json"), "{\"Email\":\"" + correo + "\",\"Key\":\"" + clave + "\"}");
        }

        /// <summary>estado.json con la licencia denegada desde hace tantos días (null: sin denegar).</summary>
        public static void Denegada(int? dias)
        {
            var estado = Actualizador.LeerEstado();
            estado.DenegadaDesde = dias == null ? null : DateTime.UtcNow.AddDays(-dias.Value).ToString("o");
            Actualizador.GuardarEstado(estado);
        }

        /// <summary>Cuántas líneas de logs/lanzador.log contienen el texto.</summary>
        public static int Veces(string texto)
            => File.ReadAllLines(Path.Combine(Registro.Carpeta, "lanzador.log")).Count(l => l.Contains(texto));

        /// <summary>El anfitrión stand-in con este lanzador, en otro proceso: lo que escribe.</summary>
        public static string Ejecutar(string anfitrion, string entrada)
        {
            var exe = Path.Combine(Path.GetDirectoryName(typeof(Entorno).Assembly.Location), anfitrion);
            var inicio = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + Rutas.RutaLanzador + "\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var p = Process.Start(inicio))
            {
                p.StandardInput.Write(entrada);
                p.StandardInput.Close();
                var salida = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return salida;
            }
        }

        /// <summary>Un servidor de la prueba que contesta siempre con este código (nunca 200).</summary>
        public static HttpListener Responder(int puerto, int codigo)
        {
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            http.Start();
            http.BeginGetContext(Contestar, null);
            return http;

            void Contestar(IAsyncResult r)
            {
                try
                {
                    var c = http.EndGetContext(r);
                    c.Response.StatusCode = codigo;
                    c.Response.Close();
                    http.BeginGetContext(Contestar, null);
                }
                catch { }
            }
        }
    }
}
