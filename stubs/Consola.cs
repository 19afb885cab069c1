// Stand-in: the command line shared by the AutoCAD and progeCAD host stand-ins: the table of
// registered commands, the `Command:` prompt on standard input and the framed alert.
using System;
using System.Collections.Generic;

namespace Anfitrion
{
    internal static class Consola
    {
        private static readonly Dictionary<string, Action> Comandos = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);

        public static void Registrar(string nombre, Action accion) => Comandos[nombre] = accion;

        public static bool Existe(string nombre) => Comandos.ContainsKey(nombre);

        public static void Alerta(string texto)
        {
            var lineas = texto.Replace("\r", "").Split('\n');
            int ancho = 0;
            foreach (var l in lineas) ancho = Math.Max(ancho, l.Length);
            Console.WriteLine();
            Console.WriteLine("+" + new string('-', ancho + 2) + "+");
            foreach (var l in lineas) Console.WriteLine("| " + l.PadRight(ancho) + " |");
            Console.WriteLine("+" + new string('-', ancho + 2) + "+");
        }

        /// <summary>Ejecuta una línea de la línea de comandos.</summary>
        public static void Ejecutar(string linea)
        {
            var nombre = linea.Trim();
            if (nombre.Length == 0) return;
            if (Comandos.TryGetValue(nombre, out var accion)) accion();
            else Console.Write("\nUnknown command \"" + nombre.ToUpperInvariant() + "\".");
        }

        /// <summary>El prompt hasta el fin de la entrada; <paramref name="libre"/> después de cada orden.</summary>
        public static void Bucle(Action libre)
        {
            while (true)
            {
                Console.Write("\nCommand: ");
                var linea = Console.ReadLine();
                if (linea == null) break;
                Ejecutar(linea);
                libre();
            }
            Console.WriteLine();
        }
    }
}
