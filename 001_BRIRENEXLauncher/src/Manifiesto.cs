using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRENEX.Launcher
{
    /// <summary>
    /// Read from the server's JSON. The member names must match the keys given here.
    /// </summary>
    [DataContract]
    internal sealed class Manifiesto
    {
        [DataMember(Name = "canal")] public string Canal { get; set; }
        [DataMember(Name = "paquete")] public string Paquete { get; set; }
        [DataMember(Name = "version")] public string Version { get; set; }
        /// <summary>
        /// Missing numbers read as 0, so an absent contrato or zip_tamano becomes 0.
        /// </summary>
        [DataMember(Name = "contrato")] public int Contrato { get; set; }
        [DataMember(Name = "dll")] public string Dll { get; set; }
        [DataMember(Name = "notas_es")] public string NotasEs { get; set; }
        [DataMember(Name = "notas_en")] public string NotasEn { get; set; }
        [DataMember(Name = "url_notas")] public string UrlNotas { get; set; }
        [DataMember(Name = "archivos")] public List<ArchivoManifiesto> Archivos { get; set; }
        // Puede faltar: las versiones publicadas antes de la descarga al arrancar no lo traen y se siguen sirviendo.
        [DataMember(Name = "zip_url")] public string ZipUrl { get; set; }
        [DataMember(Name = "zip_tamano")] public long ZipTamano { get; set; }
        // Días de gracia con la licencia caída antes de bloquear el módulo. Lo lleva la respuesta.
        [DataMember(Name = "gracia_dias")] public int? GraciaDias { get; set; }

        /// <summary>
        /// Falls back to the other language. Null only when both are missing.
        /// </summary>
        public string Notas(bool espanol) =>
            espanol ? NotasEs ?? NotasEn : NotasEn ?? NotasEs;
    }

    [DataContract]
    internal sealed class ArchivoManifiesto
    {
        [DataMember(Name = "ruta")] public string Ruta { get; set; }
        [DataMember(Name = "tamano")] public long Tamano { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
    }

    // Respuesta de denegación (status distinto de 200).
    [DataContract]
    internal sealed class RespuestaError
    {
        [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "motivo")] public string Motivo { get; set; }
        /// <summary>
        /// Nullable, so an absent gracia_dias leaves the stored grace unchanged.
        /// </summary>
        [DataMember(Name = "gracia_dias")] public int? GraciaDias { get; set; }
    }

    /// <summary>
    /// Saved between sessions. Versions are compared as exact strings, so "1.2" and "1.2.0" differ.
    /// </summary>
    [DataContract]
    internal sealed class EstadoLocal
    {
        /// <summary>
        /// Activa is the loaded version, Anterior the fallback, and Siguiente the one to open at
        /// the next start.
        /// </summary>
        [DataMember(Name = "activa")] public string Activa { get; set; }
        [DataMember(Name = "anterior")] public string Anterior { get; set; }
        [DataMember(Name = "siguiente")] public string Siguiente { get; set; }
        [DataMember(Name = "version_servidor")] public string VersionServidor { get; set; }
        /// <summary>
        /// Timestamps are stored as round-trip "o" strings in UTC.
        /// </summary>
        [DataMember(Name = "ultima_comprobacion")] public string UltimaComprobacion { get; set; }
        // Denegación vigente desde esta fecha: sostiene el bloqueo durante la gracia.
        [DataMember(Name = "denegada_desde")] public string DenegadaDesde { get; set; }
        [DataMember(Name = "motivo_denegada")] public string MotivoDenegada { get; set; }
        [DataMember(Name = "gracia_dias")] public int? GraciaDias { get; set; }
        // Última versión avisada al usuario: evita repetir el mismo aviso entre sesiones.
        [DataMember(Name = "anunciada")] public string Anunciada { get; set; }
        // Se ha mostrado el aviso de primera vez sin red; se guarda para no repetirlo.
        [DataMember(Name = "aviso_sin_red")] public bool AvisoSinRed { get; set; }
    }
}
