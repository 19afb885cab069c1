/*
 * Defines the JSON shapes the launcher exchanges: Manifiesto describes one published package
 * version with a checksum entry per file, RespuestaError is the body of a refused request, and
 * EstadoLocal is the state kept in estado.json. Each DataMember Name fixes the JSON key, so
 * renaming a C# property is harmless but changing a Name stops data already written, or sent by
 * the server, from being read into that property. With DataContract reading, an absent key leaves
 * the type's default: null for strings and nullable ints, 0 for numbers, false for bools.
 */
using System.Collections.Generic;

namespace BRIRENEX.Launcher
{
    // ------------------------------------------------------------------ contratos JSON (los nombres son los del servidor)

    [System.Runtime.Serialization.DataContract]
    internal sealed class Manifiesto
    {
        [System.Runtime.Serialization.DataMember(Name = "canal")] public string Canal { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "paquete")] public string Paquete { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "version")] public string Version { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "contrato")] public int Contrato { get; set; }
        /// <summary>
        /// Relative path of one of the Archivos entries; Paquete.Empaquetar fills it with the first
        /// .dll path it meets, and Actualizador.Verificar hands it back, e.g. Falso.dll in the
        /// updater tests.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "dll")] public string Dll { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "notas_es")] public string NotasEs { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "notas_en")] public string NotasEn { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "url_notas")] public string UrlNotas { get; set; }
        /// <summary>
        /// One entry per file of the ZIP; a download is refused when an extracted file's hash
        /// differs or when the ZIP holds a .dll missing from this list, as the updater tests show.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "archivos")] public List<ArchivoManifiesto> Archivos { get; set; }
        /// <summary>
        /// Empaquetar builds it as the server address without a trailing slash, plus /paquetes/,
        /// plus paquete-version.zip, which is the route the server serves ZIPs from.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "zip_url")] public string ZipUrl { get; set; }
        /// <summary>
        /// In bytes. It is 0 when absent, which turns off the size cap during download.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "zip_tamano")] public long ZipTamano { get; set; }
        /// <summary>
        /// Nullable, so a missing gracia_dias stays distinct from zero.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "gracia_dias")] public int? GraciaDias { get; set; }

        /// <summary>
        /// Falls back to the other language when one is missing.
        /// </summary>
        public string Notas(bool espanol) { return espanol ? (NotasEs ?? NotasEn) : (NotasEn ?? NotasEs); }
    }

    /// <summary>
    /// One file of the package, checked after extraction against its size and hash.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    internal sealed class ArchivoManifiesto
    {
        /// <summary>
        /// Path relative to the package root; Empaquetar takes it from the full file path after the
        /// root folder and its slash, e.g. lib/Datos.dll.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "ruta")] public string Ruta { get; set; }
        /// <summary>
        /// Exact size in bytes that the extracted file must have.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "tamano")] public long Tamano { get; set; }
        /// <summary>
        /// Lowercase hex with no dashes, 64 characters, as Empaquetar writes it.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "sha256")] public string Sha256 { get; set; }
    }

    /// <summary>
    /// Body the server sends with 401 (no email or key) or 403 (licence refused); gracia_dias may
    /// be left out, and then GraciaDias stays null.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    internal sealed class RespuestaError
    {
        [System.Runtime.Serialization.DataMember(Name = "error")] public string Error { get; set; }
        /// <summary>
        /// Preferred over error when Consultar builds the reason.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "motivo")] public string Motivo { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "gracia_dias")] public int? GraciaDias { get; set; }
    }

    /// <summary>estado.json, en la carpeta del paquete.</summary>
    [System.Runtime.Serialization.DataContract]
    internal sealed class EstadoLocal
    {
        /// <summary>
        /// Version currently in use; after a start within the grace period the AutoCAD tests expect
        /// 1.0.0 here.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "activa")] public string Activa { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "anterior")] public string Anterior { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "siguiente")] public string Siguiente { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "version_servidor")] public string VersionServidor { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "ultima_comprobacion")] public string UltimaComprobacion { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "denegada_desde")] public string DenegadaDesde { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "motivo_denegada")] public string MotivoDenegada { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "gracia_dias")] public int? GraciaDias { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "anunciada")] public string Anunciada { get; set; }
        /// <summary>
        /// Reads as false when the key is absent.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "aviso_sin_red")] public bool AvisoSinRed { get; set; }
    }
}
