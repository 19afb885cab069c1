// Stand-in: the licences-and-updates server, on http://127.0.0.1:<port>. As a licence server it
// always refuses: the manifest answers 401 without correo and clave and 403 with them, with the
// JSON error the launchers read (error, motivo, gracia_dias when given at start). It takes the
// reported version (204) and serves the package ZIPs of a folder under /paquetes/.
// mono Servidor.exe [port=8787] [folder of ZIPs] [gracia_dias]
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Servidor
{
    public static class Servidor
    {
        public static int Main(string[] args)
        {
            int puerto = args.Length > 0 ? int.Parse(args[0]) : 8787;
            string carpeta = args.Length > 1 ? Path.GetFullPath(args[1]) : Directory.GetCurrentDirectory();
            int? gracia = args.Length > 2 ? int.Parse(args[2]) : (int?)null;
            Arrancar(puerto, carpeta, gracia);
            Console.WriteLine("Servidor en http://127.0.0.1:" + puerto + "/ (paquetes de " + carpeta + "). Ctrl+C para parar.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }

        /// <summary>Arranca en segundo plano y devuelve el listener (Stop lo para).</summary>
        public static HttpListener Arrancar(int puerto, string carpeta, int? graciaDias)
        {
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            http.Start();
            new System.Threading.Thread(() =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); } catch { return; }
                    try { Atender(c, carpeta, graciaDias); }
                    catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
                    finally { c.Response.Close(); }
                }
            }) { IsBackground = true }.Start();
            return http;
        }

        private static void Atender(HttpListenerContext c, string carpeta, int? graciaDias)
        {
            var pedido = c.Request;
            var ruta = pedido.Url.AbsolutePath;
            int estado;
            if (pedido.HttpMethod == "GET" && ruta == "/api/rutinas/manifest")
            {
                var correo = pedido.Headers["X-BRIRENEX-Correo"];
                var clave = pedido.Headers["X-BRIRENEX-Clave"];
                var canal = pedido.QueryString["canal"];
                var error = string.IsNullOrEmpty(correo) || string.IsNullOrEmpty(clave)
                    ? new RespuestaError { Error = "sin_licencia", Motivo = "falta el correo o la clave de la licencia (canal " + canal + ")" }
                    : new RespuestaError { Error = "licencia_denegada", Motivo = "la licencia de " + correo + " no es valida para el canal " + canal };
                estado = error.Error == "sin_licencia" ? 401 : 403;
                error.GraciaDias = graciaDias;
                c.Response.StatusCode = estado;
                c.Response.ContentType = "application/json";
                new DataContractJsonSerializer(typeof(RespuestaError)).WriteObject(c.Response.OutputStream, error);
            }
            else if (pedido.HttpMethod == "POST" && ruta == "/api/rutinas/estado")
            {
                using (var lector = new StreamReader(pedido.InputStream, Encoding.UTF8))
                    Console.WriteLine("version informada: " + lector.ReadToEnd());
                c.Response.StatusCode = estado = 204;
            }
            else if (pedido.HttpMethod == "GET" && ruta.StartsWith("/paquetes/") && File.Exists(Path.Combine(carpeta, Path.GetFileName(ruta))))
            {
                var datos = File.ReadAllBytes(Path.Combine(carpeta, Path.GetFileName(ruta)));
                c.Response.StatusCode = estado = 200;
                c.Response.ContentType = "application/zip";
                c.Response.ContentLength64 = datos.Length;
                c.Response.OutputStream.Write(datos, 0, datos.Length);
            }
            else c.Response.StatusCode = estado = 404;
            Console.WriteLine(pedido.HttpMethod + " " + pedido.Url.PathAndQuery + " -> " + estado);
        }

        [DataContract]
        private sealed class RespuestaError
        {
            [DataMember(Name = "error", Order = 0)] public string Error { get; set; }
            [DataMember(Name = "motivo", Order = 1)] public string Motivo { get; set; }
            [DataMember(Name = "gracia_dias", Order = 2, EmitDefaultValue = false)] public int? GraciaDias { get; set; }
        }
    }
}
