// Stand-in: the part of AutoCAD's API (Autodesk.AutoCAD.*) that the launcher and the routines
// module stand-in call. Nothing else of AutoCAD is here.
using System;
using System.Globalization;
using Anfitrion;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [Flags]
    public enum CommandFlags { Modal = 0 }

    public delegate void CommandCallback();

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
        public string GroupName { get; set; }
        public CommandFlags Flags { get; set; }
    }

    public static class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }

    public sealed class DynamicLinker
    {
        public int ProductLcid => CultureInfo.CurrentUICulture.LCID;
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>
        /// Group, local name and flags are ignored and Consola keeps only the global name, while
        /// AutoCAD also files the command under the group with those flags.
        /// </summary>
        public static void AddCommand(string cmdGroupName, string cmdGlobalName, string cmdLocalName, Runtime.CommandFlags cmdFlags, Runtime.CommandCallback func)
            => Consola.Registrar(cmdGlobalName, () => func());

        public static bool IsCommandDefined(string cmdName) => Consola.Existe(cmdName);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Editor
    {
        public void WriteMessage(string message) => Console.Write(message);
    }

    public class Document
    {
        public Editor Editor { get; } = new Editor();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        /// <summary>
        /// Fixed at 25.0, unlike AutoCAD, which reports the running release.
        /// </summary>
        public static Version Version { get; } = new Version(25, 0);
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static event EventHandler Idle;

        public static void ShowAlertDialog(string message) => Consola.Alerta(message);

        internal static void Libre() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
