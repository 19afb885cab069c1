/*
 * Exposes the launcher to the loaded module through IBrirenexContexto. The version and its folder
 * come from the manifest and folder given at construction. Channel, package, lock state, command
 * class lookups, logging and the About window are forwarded to Rutas, Puente, Registro and
 * Ventanas on each call, so the module sees whatever the launcher last set there.
 */
using System;
using BRIRENEX.Contrato;

namespace BRIRENEX.Launcher
{
    // Lo que el módulo ve del lanzador.
    internal sealed class Contexto : IBrirenexContexto
    {
        private readonly Manifiesto _m;

        public Contexto(Manifiesto m, string carpeta)
        {
            _m = m;
            CarpetaVersion = carpeta;
        }

        public int VersionContrato => BRIRENEX.Contrato.VersionContrato.Numero;
        public string Canal => Rutas.Canal;
        public string Paquete => Rutas.Paquete;
        public string Version => _m.Version;
        public string CarpetaVersion { get; }
        public string RutaEnsambladoComandos => Rutas.RutaLanzador;
        public bool Bloqueado => Puente.Bloqueado;
        /// <summary>
        /// Never returns null: an unset reason becomes an empty string.
        /// </summary>
        public string MotivoBloqueo => Puente.MotivoBloqueo ?? "";
        internal Manifiesto Manifiesto => _m;

        public string ClaseComando(string idComando) => Puente.ClaseComando(idComando);
        public string ClaseDisponibilidad(string idDisponibilidad) => Puente.ClaseDisponibilidad(idDisponibilidad);

        public void Registrar(string texto) => Registro.Escribir("[rutinas] " + texto);

        public void MostrarAcercaDe() => Ventanas.AcercaDe();

        /// <summary>
        /// Unknown keys give null rather than throwing; "VersionServidor" re-reads the state file
        /// on every call.
        /// </summary>
        public object Obtener(string clave)
        {
            switch (clave)
            {
                case "VersionServidor": return Actualizador.LeerEstado().VersionServidor;
                case "EstadoLicencia": return Ventanas.EstadoLicencia();
                case "CarpetaDatos": return Rutas.Base;
                case "CarpetaLogs": return Registro.Carpeta;
                case "Idioma": return Textos.Espanol ? "es" : "en";
                case "VersionLanzador": return Rutas.VersionLanzador;
                case "Servidor": return Rutas.Config.Servidor;
                default: return null;
            }
        }
    }
}
