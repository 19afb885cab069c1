// Stand-in: the part of progeCAD's API (IntelliCAD.ApplicationServices, Teigha.Runtime) that the
// launcher and the routines module stand-in call. Nothing else of progeCAD is here.
using System;
using System.Collections.Generic;
using Anfitrion;

namespace Teigha.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}

namespace IntelliCAD.ApplicationServices
{
    public class Editor
    {
        public void WriteMessage(string message) => Console.Write(message);
    }

    public class Document
    {
        internal readonly Queue<string> Pendientes = new Queue<string>();

        public Editor Editor { get; } = new Editor();

        /// <summary>
        /// Only queues the string and ignores the three flags, while progeCAD runs it at its
        /// command line.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
            => Pendientes.Enqueue(command);
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }
}

namespace IntelliCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static event EventHandler Idle;

        public static void ShowAlertDialog(string message) => Consola.Alerta(message);

        internal static void Libre() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
