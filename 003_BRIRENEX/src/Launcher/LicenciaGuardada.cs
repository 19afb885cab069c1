using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace BRIRENEX.Launcher
{
    /// <summary>Credenciales guardadas.</summary>
    [DataContract]
    internal sealed class LicenciaGuardada
    {
        [DataMember(Name = "correo")] public string Correo { get; set; }
        /// <summary>
        /// Sent as the X-BRIRENEX-Clave header. A null value goes out as an empty string.
        /// </summary>
        [DataMember(Name = "clave")] public string Clave { get; set; }
    }

    /// <summary>Formato heredado: "Email"/"Key" con mayúscula.</summary>
    [DataContract]
    internal sealed class LicenciaAntigua
    {
        /// <summary>
        /// Capitalized keys of the older file format. LicenciaGuardada uses lowercase keys.
        /// </summary>
        [DataMember(Name = "Email")] public string Email { get; set; }
        [DataMember(Name = "Key")] public string Key { get; set; }
    }
}
