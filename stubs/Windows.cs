// Stand-in for the host application's SDK: its windows. It compiles against WPF's reference
// assemblies; WPF doesn't run here, so none of it runs here. Not the host's own code.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace NationalInstruments.Core
{
    public interface IWindowManager
    {
        event EventHandler<BaseWindowShowCloseEventArgs> WindowClosed;

        event EventHandler<BaseWindowShowCloseEventArgs> WindowShown;

        void ShowModal(BaseWindow window);

        void ShowModeless(BaseWindow window);
    }

    /// <summary>
    /// Exports a class as the host's window manager.
    /// </summary>
    public sealed class ExportWindowManagerAttribute : ExportAttribute
    {
        public ExportWindowManagerAttribute()
            : base(typeof(IWindowManager))
        {
        }
    }

    public class BaseWindow : Window
    {
        /// <summary>
        /// Set by tests that show modal windows modelessly.
        /// </summary>
        public static bool ShowModalTestMode { get; set; }

        public bool IsModal { get; set; }

        /// <summary>
        /// Set on the panels of a running program.
        /// </summary>
        public bool IsRuntime { get; set; }
    }

    public sealed class BaseWindowShowCloseEventArgs : EventArgs
    {
        public BaseWindowShowCloseEventArgs(BaseWindow window, bool isModal, int disabledWindowCount)
        {
            Window = window;
            IsModal = isModal;
            DisabledWindowCount = disabledWindowCount;
        }

        public BaseWindow Window { get; }

        public bool IsModal { get; }

        public int DisabledWindowCount { get; }
    }

    public static class NativeWindowMethods
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnableWindow(IntPtr windowHandle, [MarshalAs(UnmanagedType.Bool)] bool enable);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(IntPtr windowHandle);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowEnabled(IntPtr windowHandle);
    }

    public static class WindowExtensions
    {
        public static bool IsRuntimeWindow(this Window window) => (window as BaseWindow)?.IsRuntime == true;

        public static bool AnyBaseWindowsInApplication(this Application application, Func<BaseWindow, bool> predicate) =>
            application.Windows.OfType<BaseWindow>().Any(predicate);

        public static IEnumerable<Window> FindAllRuntimeWindowsInApplication(this Application application) =>
            application.Windows.OfType<Window>().Where(window => window.IsRuntimeWindow()).ToList();
    }
}
