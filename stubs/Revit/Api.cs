// Stand-in: the part of Revit's API (Autodesk.Revit.*) that the launcher, the contract and the
// routines module stand-in call. Nothing else of Revit is here.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet { }
    public class CategorySet { }
}

namespace Autodesk.Revit.DB.Events
{
    public class ApplicationInitializedEventArgs : EventArgs { }
}

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { English_USA, Spanish }

    public class ControlledApplication
    {
        public string VersionNumber { get; internal set; }
        public LanguageType Language { get; internal set; }
        public event EventHandler<DB.Events.ApplicationInitializedEventArgs> ApplicationInitialized;

        internal void Inicializado() => ApplicationInitialized?.Invoke(this, new DB.Events.ApplicationInitializedEventArgs());
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData { }

    public class UIDocument { }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIControlledApplication
    {
        public UIControlledApplication(string versionNumber, LanguageType language)
        {
            ControlledApplication = new ControlledApplication { VersionNumber = versionNumber, Language = language };
        }

        public ControlledApplication ControlledApplication { get; }
        public List<RibbonPanel> Paneles { get; } = new List<RibbonPanel>();

        /// <summary>
        /// Never checks the name, while Revit throws when the name is empty or a panel with that
        /// name already exists.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            Paneles.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string nombre) { Name = nombre; }
        public string Name { get; }
        public List<PushButton> Botones { get; } = new List<PushButton>();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // The cast makes any other item data throw InvalidCastException here, whereas Revit
            // also accepts other kinds of item, such as pulldown buttons.
            var d = (PushButtonData)itemData;
            var boton = new PushButton(d);
            Botones.Add(boton);
            return boton;
        }
    }

    public abstract class RibbonItemData { }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public abstract class RibbonItem { }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData d) { Datos = d; }
        public PushButtonData Datos { get; }
        public string AvailabilityClassName { get; set; }
    }
}
