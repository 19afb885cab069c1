using Autodesk.Revit.Attributes;

namespace BRIRENEX.Launcher.Huecos;

/// <summary>
/// With TransactionMode.Manual, Revit opens no transaction around the command, so any model change
/// needs its own Transaction. Each type differs from the others only in Numero, which equals the
/// number in its name.
/// </summary>
[Transaction(TransactionMode.Manual)] public sealed class C000 : HuecoComando { protected override int Numero => 0; }
[Transaction(TransactionMode.Manual)] public sealed class C001 : HuecoComando { protected override int Numero => 1; }
[Transaction(TransactionMode.Manual)] public sealed class C002 : HuecoComando { protected override int Numero => 2; }
[Transaction(TransactionMode.Manual)] public sealed class C003 : HuecoComando { protected override int Numero => 3; }
[Transaction(TransactionMode.Manual)] public sealed class C004 : HuecoComando { protected override int Numero => 4; }
[Transaction(TransactionMode.Manual)] public sealed class C005 : HuecoComando { protected override int Numero => 5; }
[Transaction(TransactionMode.Manual)] public sealed class C006 : HuecoComando { protected override int Numero => 6; }
[Transaction(TransactionMode.Manual)] public sealed class C007 : HuecoComando { protected override int Numero => 7; }
[Transaction(TransactionMode.Manual)] public sealed class C008 : HuecoComando { protected override int Numero => 8; }
[Transaction(TransactionMode.Manual)] public sealed class C009 : HuecoComando { protected override int Numero => 9; }
/// <summary>
/// Names keep three digits from here on, as in C010, so the types sort in the same order as their
/// Numero values.
/// </summary>
[Transaction(TransactionMode.Manual)] public sealed class C010 : HuecoComando { protected override int Numero => 10; }
[Transaction(TransactionMode.Manual)] public sealed class C011 : HuecoComando { protected override int Numero => 11; }
[Transaction(TransactionMode.Manual)] public sealed class C012 : HuecoComando { protected override int Numero => 12; }
[Transaction(TransactionMode.Manual)] public sealed class C013 : HuecoComando { protected override int Numero => 13; }
[Transaction(TransactionMode.Manual)] public sealed class C014 : HuecoComando { protected override int Numero => 14; }
[Transaction(TransactionMode.Manual)] public sealed class C015 : HuecoComando { protected override int Numero => 15; }
[Transaction(TransactionMode.Manual)] public sealed class C016 : HuecoComando { protected override int Numero => 16; }
[Transaction(TransactionMode.Manual)] public sealed class C017 : HuecoComando { protected override int Numero => 17; }
[Transaction(TransactionMode.Manual)] public sealed class C018 : HuecoComando { protected override int Numero => 18; }
[Transaction(TransactionMode.Manual)] public sealed class C019 : HuecoComando { protected override int Numero => 19; }
[Transaction(TransactionMode.Manual)] public sealed class C020 : HuecoComando { protected override int Numero => 20; }
[Transaction(TransactionMode.Manual)] public sealed class C021 : HuecoComando { protected override int Numero => 21; }
[Transaction(TransactionMode.Manual)] public sealed class C022 : HuecoComando { protected override int Numero => 22; }
[Transaction(TransactionMode.Manual)] public sealed class C023 : HuecoComando { protected override int Numero => 23; }
[Transaction(TransactionMode.Manual)] public sealed class C024 : HuecoComando { protected override int Numero => 24; }
[Transaction(TransactionMode.Manual)] public sealed class C025 : HuecoComando { protected override int Numero => 25; }
[Transaction(TransactionMode.Manual)] public sealed class C026 : HuecoComando { protected override int Numero => 26; }
[Transaction(TransactionMode.Manual)] public sealed class C027 : HuecoComando { protected override int Numero => 27; }
[Transaction(TransactionMode.Manual)] public sealed class C028 : HuecoComando { protected override int Numero => 28; }
[Transaction(TransactionMode.Manual)] public sealed class C029 : HuecoComando { protected override int Numero => 29; }
[Transaction(TransactionMode.Manual)] public sealed class C030 : HuecoComando { protected override int Numero => 30; }
[Transaction(TransactionMode.Manual)] public sealed class C031 : HuecoComando { protected override int Numero => 31; }
[Transaction(TransactionMode.Manual)] public sealed class C032 : HuecoComando { protected override int Numero => 32; }
[Transaction(TransactionMode.Manual)] public sealed class C033 : HuecoComando { protected override int Numero => 33; }
[Transaction(TransactionMode.Manual)] public sealed class C034 : HuecoComando { protected override int Numero => 34; }
[Transaction(TransactionMode.Manual)] public sealed class C035 : HuecoComando { protected override int Numero => 35; }
[Transaction(TransactionMode.Manual)] public sealed class C036 : HuecoComando { protected override int Numero => 36; }
[Transaction(TransactionMode.Manual)] public sealed class C037 : HuecoComando { protected override int Numero => 37; }
[Transaction(TransactionMode.Manual)] public sealed class C038 : HuecoComando { protected override int Numero => 38; }
[Transaction(TransactionMode.Manual)] public sealed class C039 : HuecoComando { protected override int Numero => 39; }
[Transaction(TransactionMode.Manual)] public sealed class C040 : HuecoComando { protected override int Numero => 40; }
[Transaction(TransactionMode.Manual)] public sealed class C041 : HuecoComando { protected override int Numero => 41; }
[Transaction(TransactionMode.Manual)] public sealed class C042 : HuecoComando { protected override int Numero => 42; }
[Transaction(TransactionMode.Manual)] public sealed class C043 : HuecoComando { protected override int Numero => 43; }
[Transaction(TransactionMode.Manual)] public sealed class C044 : HuecoComando { protected override int Numero => 44; }
[Transaction(TransactionMode.Manual)] public sealed class C045 : HuecoComando { protected override int Numero => 45; }
[Transaction(TransactionMode.Manual)] public sealed class C046 : HuecoComando { protected override int Numero => 46; }
[Transaction(TransactionMode.Manual)] public sealed class C047 : HuecoComando { protected override int Numero => 47; }
[Transaction(TransactionMode.Manual)] public sealed class C048 : HuecoComando { protected override int Numero => 48; }
[Transaction(TransactionMode.Manual)] public sealed class C049 : HuecoComando { protected override int Numero => 49; }
[Transaction(TransactionMode.Manual)] public sealed class C050 : HuecoComando { protected override int Numero => 50; }
[Transaction(TransactionMode.Manual)] public sealed class C051 : HuecoComando { protected override int Numero => 51; }
[Transaction(TransactionMode.Manual)] public sealed class C052 : HuecoComando { protected override int Numero => 52; }
[Transaction(TransactionMode.Manual)] public sealed class C053 : HuecoComando { protected override int Numero => 53; }
[Transaction(TransactionMode.Manual)] public sealed class C054 : HuecoComando { protected override int Numero => 54; }
[Transaction(TransactionMode.Manual)] public sealed class C055 : HuecoComando { protected override int Numero => 55; }
[Transaction(TransactionMode.Manual)] public sealed class C056 : HuecoComando { protected override int Numero => 56; }
/// <summary>
/// The series runs from 0 to 57, 58 types in all, with no gaps or repeats. An added type would
/// follow as C058 returning 58.
/// </summary>
[Transaction(TransactionMode.Manual)] public sealed class C057 : HuecoComando { protected override int Numero => 57; }
