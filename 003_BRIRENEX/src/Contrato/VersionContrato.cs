using BRIRENEX.Launcher;

namespace BRIRENEX.Contrato;

/// <summary>
/// Número de versión del acuerdo entre el lanzador y los complementos.
/// </summary>
internal static class VersionContrato
{
    /// <summary>
    /// Compile-time constant: assemblies referencing it embed the value, so rebuild them.
    /// </summary>
    public const int Numero = 1;
}
