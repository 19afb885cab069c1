using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BRIRENEX.Contrato
{
    /// <summary>El módulo de rutinas que carga el lanzador de Revit: una clase que lo implementa.</summary>
    public interface IBrirenexModule
    {
        /// <summary>Al cargar: crea la cinta con los huecos que le da el contexto.</summary>
        void Inicializar(UIControlledApplication aplicacion, IBrirenexContexto contexto);

        /// <summary>Al cerrar Revit.</summary>
        void Cerrar(UIControlledApplication aplicacion);

        /// <summary>Lo llama el hueco de comando con el id que el módulo le dio.</summary>
        Result Ejecutar(string idComando, ExternalCommandData datos, ref string mensaje, ElementSet elementos);

        /// <summary>Lo llama el hueco de disponibilidad con el id que el módulo le dio.</summary>
        bool EstaDisponible(string idDisponibilidad, UIApplication aplicacion, CategorySet categorias);
    }
}
