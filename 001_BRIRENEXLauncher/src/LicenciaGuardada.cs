using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace BRIRENEX.Launcher
{
    /// <summary>
    /// A newly typed licence is saved only after the server has not denied it.
    /// </summary>
    [DataContract]
    internal sealed class LicenciaGuardada
    {
        [DataMember(Name = "correo")] public string Correo { get; set; }
        [DataMember(Name = "clave")] public string Clave { get; set; }
    }

    // El formato del escritorio: por si aún quedara el archivo de cuando se migró.
    [DataContract]
    internal sealed class LicenciaAntigua
    {
        /// <summary>
        /// The older JSON keys differ, so that file cannot be read as LicenciaGuardada.
        /// </summary>
        [DataMember(Name = "Email")] public string Email { get; set; }
        [DataMember(Name = "Key")] public string Key { get; set; }
    }
}
