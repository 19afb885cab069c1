/*
 * Binds fixed numbers to Revit entry points so that one shared dispatcher, Puente, decides what
 * each number does. Each sealed C class returns one number from 179 to 199 and each sealed D class
 * returns one from 0 to 39. The two abstract bases turn Revit's calls into a call to
 * Puente.Ejecutar or Puente.Disponible with that number. The arguments pass through unchanged, and
 * the result is returned unchanged. DisponibleConDocumento is the only class here without a
 * number; it depends only on Puente.Bloqueado and on whether a document is active.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BRIRENEX.Launcher.Huecos
{
    /// Los huecos de comando C179..C199, declarados como clases distintas con un numero fijo.
    /// Cada hueco pasa su numero a Puente, que decide que se ejecuta.

    [Transaction(TransactionMode.Manual)]
    public sealed class C179 : HuecoComando { protected override int Numero => 179; }
    /// <summary>
    /// Manual mode means Revit opens no transaction around the command, so any model change made
    /// through Puente must start and commit its own transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class C180 : HuecoComando { protected override int Numero => 180; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C181 : HuecoComando { protected override int Numero => 181; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C182 : HuecoComando { protected override int Numero => 182; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C183 : HuecoComando { protected override int Numero => 183; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C184 : HuecoComando { protected override int Numero => 184; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C185 : HuecoComando { protected override int Numero => 185; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C186 : HuecoComando { protected override int Numero => 186; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C187 : HuecoComando { protected override int Numero => 187; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C188 : HuecoComando { protected override int Numero => 188; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C189 : HuecoComando { protected override int Numero => 189; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C190 : HuecoComando { protected override int Numero => 190; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C191 : HuecoComando { protected override int Numero => 191; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C192 : HuecoComando { protected override int Numero => 192; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C193 : HuecoComando { protected override int Numero => 193; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C194 : HuecoComando { protected override int Numero => 194; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C195 : HuecoComando { protected override int Numero => 195; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C196 : HuecoComando { protected override int Numero => 196; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C197 : HuecoComando { protected override int Numero => 197; }
    [Transaction(TransactionMode.Manual)]
    public sealed class C198 : HuecoComando { protected override int Numero => 198; }
    /// <summary>
    /// Last command slot: numbers 179 through 199 give 21 classes, and each name carries its
    /// number.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class C199 : HuecoComando { protected override int Numero => 199; }

    /// Los 40 huecos de disponibilidad, D00..D39, cada uno con su numero fijo.
    public sealed class D00 : HuecoDisponibilidad { protected override int Numero => 0; }
    /// <summary>
    /// Each D class returns the number in its own name, for example D01 returns 1 and D39 returns
    /// 39.
    /// </summary>
    public sealed class D01 : HuecoDisponibilidad { protected override int Numero => 1; }
    public sealed class D02 : HuecoDisponibilidad { protected override int Numero => 2; }
    public sealed class D03 : HuecoDisponibilidad { protected override int Numero => 3; }
    public sealed class D04 : HuecoDisponibilidad { protected override int Numero => 4; }
    public sealed class D05 : HuecoDisponibilidad { protected override int Numero => 5; }
    public sealed class D06 : HuecoDisponibilidad { protected override int Numero => 6; }
    public sealed class D07 : HuecoDisponibilidad { protected override int Numero => 7; }
    public sealed class D08 : HuecoDisponibilidad { protected override int Numero => 8; }
    public sealed class D09 : HuecoDisponibilidad { protected override int Numero => 9; }
    public sealed class D10 : HuecoDisponibilidad { protected override int Numero => 10; }
    public sealed class D11 : HuecoDisponibilidad { protected override int Numero => 11; }
    public sealed class D12 : HuecoDisponibilidad { protected override int Numero => 12; }
    public sealed class D13 : HuecoDisponibilidad { protected override int Numero => 13; }
    public sealed class D14 : HuecoDisponibilidad { protected override int Numero => 14; }
    public sealed class D15 : HuecoDisponibilidad { protected override int Numero => 15; }
    public sealed class D16 : HuecoDisponibilidad { protected override int Numero => 16; }
    public sealed class D17 : HuecoDisponibilidad { protected override int Numero => 17; }
    public sealed class D18 : HuecoDisponibilidad { protected override int Numero => 18; }
    public sealed class D19 : HuecoDisponibilidad { protected override int Numero => 19; }
    public sealed class D20 : HuecoDisponibilidad { protected override int Numero => 20; }
    public sealed class D21 : HuecoDisponibilidad { protected override int Numero => 21; }
    public sealed class D22 : HuecoDisponibilidad { protected override int Numero => 22; }
    public sealed class D23 : HuecoDisponibilidad { protected override int Numero => 23; }
    public sealed class D24 : HuecoDisponibilidad { protected override int Numero => 24; }
    public sealed class D25 : HuecoDisponibilidad { protected override int Numero => 25; }
    public sealed class D26 : HuecoDisponibilidad { protected override int Numero => 26; }
    public sealed class D27 : HuecoDisponibilidad { protected override int Numero => 27; }
    public sealed class D28 : HuecoDisponibilidad { protected override int Numero => 28; }
    public sealed class D29 : HuecoDisponibilidad { protected override int Numero => 29; }
    public sealed class D30 : HuecoDisponibilidad { protected override int Numero => 30; }
    public sealed class D31 : HuecoDisponibilidad { protected override int Numero => 31; }
    public sealed class D32 : HuecoDisponibilidad { protected override int Numero => 32; }
    public sealed class D33 : HuecoDisponibilidad { protected override int Numero => 33; }
    public sealed class D34 : HuecoDisponibilidad { protected override int Numero => 34; }
    public sealed class D35 : HuecoDisponibilidad { protected override int Numero => 35; }
    public sealed class D36 : HuecoDisponibilidad { protected override int Numero => 36; }
    public sealed class D37 : HuecoDisponibilidad { protected override int Numero => 37; }
    public sealed class D38 : HuecoDisponibilidad { protected override int Numero => 38; }
    /// <summary>
    /// Availability numbers run from 0 to 39 and go to Puente.Disponible, which is a separate entry
    /// point from the one that receives the command numbers.
    /// </summary>
    public sealed class D39 : HuecoDisponibilidad { protected override int Numero => 39; }

    /// La base de los huecos de comando: una sola puerta de entrada, el numero, y el resto lo pone Puente.
    public abstract class HuecoComando : IExternalCommand
    {
        /// <summary>
        /// This constant is the only thing a subclass supplies. Execute reads it on every call and
        /// forwards it to Puente.
        /// </summary>
        protected abstract int Numero { get; }

        /// <summary>
        /// Passes message by ref so that Puente can set the text Revit shows when the command
        /// fails. Puente's Result is returned as is.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => Puente.Ejecutar(Numero, commandData, ref message, elements);
    }

    /// La base de los huecos de disponibilidad, la misma forma para los 40.
    public abstract class HuecoDisponibilidad : IExternalCommandAvailability
    {
        /// <summary>
        /// Set as a constant by each D class, in the same way as HuecoComando.Numero.
        /// </summary>
        protected abstract int Numero { get; }

        /// <summary>
        /// Returns Puente.Disponible's answer unchanged, together with the slot number and Revit's
        /// arguments.
        /// </summary>
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
            => Puente.Disponible(Numero, applicationData, selectedCategories);
    }

    /// Disponible solo si hay un documento activo y Puente no esta bloqueado.
    public sealed class DisponibleConDocumento : IExternalCommandAvailability
    {
        /// <summary>
        /// Uses no number and does not call Puente.Disponible. It reads only the Bloqueado flag and
        /// the active document.
        /// </summary>
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            // Checked first, so a blocked state returns false before the application is touched at
            // all.
            if (Puente.Bloqueado)
                return false;

            // Returns false for a null applicationData through the null-conditional, for no open
            // document, and for any exception, so this check never throws back into Revit.
            try { return applicationData?.ActiveUIDocument != null; }
            catch { return false; }
        }
    }
}
