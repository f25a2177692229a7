// Stand-in for the outside execution framework's runtime panel contracts (the host's panels,
// windows and their owners) and for loading a panel from its XAML.
using System;
using System.Windows;
using System.Windows.Markup;
using NationalInstruments.Core;

namespace NationalInstruments.ExecutionFramework
{
    /// <summary>A front panel shown by the host for a running executable.</summary>
    public interface IRuntimePanel
    {
        /// <summary>Whether the panel may be shown again for a later run.</summary>
        bool CanBeReusedInDifferentExecutions { get; }

        /// <summary>Puts the executable's panel content into this panel.</summary>
        void AddContent(PlatformVisual content, object owner);

        /// <summary>Told when a dataspace value changed.</summary>
        void DataspacePropertyChanged(string name, object oldValue, object newValue);
    }

    /// <summary>Something of the host that owns (shows) a runtime panel, such as a window.</summary>
    public interface IRuntimePanelOwner
    {
        /// <summary>Whether the owner can give the panel up.</summary>
        bool CanReleaseRuntimePanel { get; }

        /// <summary>Gives the panel up to a new owner.</summary>
        void ReleaseRuntimePanel(IRuntimePanelOwner newOwner);
    }

    /// <summary>A window shown while a VI runs.</summary>
    public interface IRuntimeWindow
    {
        /// <summary>Whether the window belongs to the runtime.</summary>
        bool IsRuntimeWindow { get; }
    }

    /// <summary>A host part (MEF export) that sets up each new runtime panel.</summary>
    public interface IInitializeRuntimePanel
    {
        /// <summary>Sets up the panel.</summary>
        void InitializePanel(IRuntimePanel panel);
    }

    /// <summary>A host part (MEF export) that gives the engine a reference to an executable's panel.</summary>
    public interface IPanelReferenceProvider
    {
        /// <summary>The panel reference of the executable.</summary>
        PanelReference GetPanel(IPanelExecutable panelExecutable);
    }

    /// <summary>A panel's ownership could not be changed.</summary>
    [Serializable]
    public class RuntimePanelOwnerException : Exception
    {
        /// <summary>Creates the exception.</summary>
        public RuntimePanelOwnerException(string message)
            : base(message)
        {
        }
    }

    /// <summary>Helpers for executions.</summary>
    public static class ExecutionHelper
    {
        /// <summary>
        /// Loads a panel from its XAML (on the UI thread). A root that is not already a
        /// <see cref="PlatformVisual"/> is wrapped in one; no XAML gives an empty panel.
        /// </summary>
        public static object XamlLoad(string xaml)
        {
            if (string.IsNullOrEmpty(xaml))
            {
                return new PlatformVisual();
            }
            object root = XamlReader.Parse(xaml);
            return root is UIElement element && !(root is PlatformVisual) ? new PlatformVisual { Child = element } : root;
        }
    }
}
