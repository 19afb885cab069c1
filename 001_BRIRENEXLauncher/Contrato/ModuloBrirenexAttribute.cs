using System;

namespace BRIRENEX.Contrato
{
    /// <summary>Nombra la clase del módulo: [assembly: ModuloBrirenex(typeof(...))].</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ModuloBrirenexAttribute : Attribute
    {
        public ModuloBrirenexAttribute(Type tipo) { Tipo = tipo; }
        public Type Tipo { get; }
    }
}
