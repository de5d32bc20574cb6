/*
 * Shows framework windows modally or modelessly and undoes their side effects when they close,
 * with or without a host main window handle. When TSNXGUtilities.AppMainWindowHandle is nonzero,
 * each window is re-owned to that handle, and on close its owner is set to the first owner saved
 * in a static field. A modal runtime window disables the other enabled runtime windows and records
 * their handles in a locked dictionary, and closing it re-enables those handles. A modal
 * non-runtime window hides all runtime windows before ShowDialog, and closing it shows them again
 * if a modal runtime window is still open. Every show path subscribes OnWindowClosed, which raises
 * WindowClosed and unsubscribes itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using NationalInstruments.Core;

namespace NationalInstruments.TestStandCOMPlugin.Interfaces
{
    /// <summary>
    /// Window manager that allows a window to show modally even when there are no main windows.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [ExportWindowManager, PartNotDiscoverable]
    public class TestStandWindowManager : IWindowManager
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Maps each modal runtime window to the handles it disabled, so that closing it re-enables
        /// only those handles; its count is passed in every shown and closed event.
        /// </summary>
        private readonly Dictionary<BaseWindow, IList<IntPtr>> _windowToDisabledWindowsDictionary = new Dictionary<BaseWindow, IList<IntPtr>>();
        /// <summary>
        /// Raised when a window has been closed.
        /// </summary>
        public event EventHandler<BaseWindowShowCloseEventArgs> WindowClosed;

        /// <summary>
        /// Raised when a window has been shown.
        /// </summary>
        public event EventHandler<BaseWindowShowCloseEventArgs> WindowShown;

        /// <summary>
        /// Gets or sets the Host that allows access to the MEF composition.
        /// </summary>
        [Import]
        public ICompositionHost Host { get; set; }

        /// <summary>
        /// Static, so one saved owner is shared by all instances; it is set only while it is still
        /// zero, so it keeps the owner of the first window re-owned to the host handle.
        /// </summary>
        private static IntPtr _sPreviousOwner;

        /// <summary>
        /// Handles Closed for windows shown through ShowModal or ShowModeless, and must run before
        /// the runtime-window state is left inconsistent.
        /// </summary>
        private void OnWindowClosed(object sender, EventArgs eventArgs)
        {
            var window = (BaseWindow)sender;

            if (TSNXGUtilities.AppMainWindowHandle != 0)
            {
                if (window.IsModal)
                {
                    if (window.IsRuntimeWindow())
                    {
                        // Closing a modal runtime window re-enables the host main window as well
                        // as the runtime windows this window disabled.
                        NativeWindowMethods.EnableWindow((IntPtr)(long)TSNXGUtilities.AppMainWindowHandle, true);
                        EnableDisabledRuntimeWindows(window);
                    }
                    else
                    {
                        // Runtime windows were hidden when this non-runtime window opened; they
                        // are shown again only while a modal runtime window remains open,
                        // otherwise they stay hidden.
                        bool anyRuntimeWindowsOpen = Application.Current.AnyBaseWindowsInApplication(w =>
                            w.IsRuntimeWindow() && w.IsModal);

                        if (anyRuntimeWindowsOpen)
                        {
                            ShowRuntimeWindows();
                        }
                    }
                }

                // For a runtime window the count is taken after EnableDisabledRuntimeWindows has
                // removed its entry.
                WindowClosed?.Invoke(this,
                        new BaseWindowShowCloseEventArgs(window, window.IsModal, _windowToDisabledWindowsDictionary.Count));
                // Unsubscribing keeps this handler from running again if the same window is shown
                // later.
                window.Closed -= OnWindowClosed;

                // Restore owner back to original to prevent windows from showing on top of TestStand + and going off screen
                var interopHelper = new WindowInteropHelper(window);
                // Every closing window gets the single saved owner, not its own earlier owner: if
                // the first window had owner H1 and this one had H2, it is set to H1.
                interopHelper.Owner = _sPreviousOwner;
            }
            else
            {
                if (window.IsModal)
                {
                    if (window.IsRuntimeWindow())
                    {
                        EnableDisabledRuntimeWindows(window);
                    }
                    else
                    {
                        bool anyRuntimeWindowsOpen = Application.Current.AnyBaseWindowsInApplication(bw =>
                            bw.IsRuntimeWindow() && bw.IsModal);

                        if (anyRuntimeWindowsOpen)
                        {
                            ShowRuntimeWindows();
                        }
                    }
                }

                WindowClosed?.Invoke(this,
                        new BaseWindowShowCloseEventArgs(window, window.IsModal, _windowToDisabledWindowsDictionary.Count));
                window.Closed -= OnWindowClosed;
            }
        }

        /// <summary>
        /// Shows the window modally.
        /// </summary>
        /// <param name="window">Window to show.</param>
        public void ShowModal(BaseWindow window)
        {
            if (TSNXGUtilities.AppMainWindowHandle != 0)
            {
                var handle = (IntPtr)(long)TSNXGUtilities.AppMainWindowHandle;
                var interopHelper = new WindowInteropHelper(window);
                // Only the first owner seen is kept, so later windows do not overwrite it.
                if (_sPreviousOwner == IntPtr.Zero)
                {
                    _sPreviousOwner = interopHelper.Owner;
                }

                interopHelper.Owner = handle;
                // Removing before adding keeps exactly one subscription when the same window is
                // shown more than once.
                window.Closed -= OnWindowClosed;
                window.Closed += OnWindowClosed;

                if (window.IsRuntimeWindow())
                {
                    // Runtime windows are shown with Show, so this call returns at once; modality
                    // comes from disabling the other runtime windows instead of ShowDialog.
                    DisableEnabledRuntimeWindows(window);
                    window.Show();
                    WindowShown?.Invoke(this,
                        new BaseWindowShowCloseEventArgs(window, true, _windowToDisabledWindowsDictionary.Count));
                }
                else
                {
                    // Runtime windows are hidden so they do not stay above or beside the dialog
                    // while it blocks.
                    HideRuntimeWindows();
                    // ShowDialog returns only after the window has closed and WindowClosed has been
                    // raised, so WindowShown is raised before it.
                    WindowShown?.Invoke(this,
                        new BaseWindowShowCloseEventArgs(window, true, _windowToDisabledWindowsDictionary.Count));
                    window.ShowDialog();
                }
            }
            else
            {
                // Without a host handle the owner is left unchanged, and nothing is saved for
                // restoring.
                window.Closed -= OnWindowClosed;
                window.Closed += OnWindowClosed;

                if (window.IsRuntimeWindow())
                {
                    DisableEnabledRuntimeWindows(window);
                    window.Show();
                    WindowShown?.Invoke(this,
                        new BaseWindowShowCloseEventArgs(window, true, _windowToDisabledWindowsDictionary.Count));
                }
                else
                {
                    HideRuntimeWindows();
                    // ShowDialog returns only after the window has closed and WindowClosed has been
                    // raised, so WindowShown is raised before it.
                    WindowShown?.Invoke(this,
                        new BaseWindowShowCloseEventArgs(window, true, _windowToDisabledWindowsDictionary.Count));
                    window.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Shows the window modelessly.
        /// </summary>
        /// <param name="window">Window to show.</param>
        public void ShowModeless(BaseWindow window)
        {
            if (TSNXGUtilities.AppMainWindowHandle != 0)
            {
                var interopHelper = new WindowInteropHelper(window);
                if (_sPreviousOwner == IntPtr.Zero)
                {
                    _sPreviousOwner = interopHelper.Owner;
                }

                interopHelper.Owner = (IntPtr)(long)TSNXGUtilities.AppMainWindowHandle;
                window.Closed -= OnWindowClosed;
                window.Closed += OnWindowClosed;

                // In ShowModalTestMode a modal window reaches this method, so it gets the same
                // disabling or hiding as ShowModal, but is opened with Show and does not block.
                if (BaseWindow.ShowModalTestMode && window.IsModal)
                {
                    if (window.IsRuntimeWindow())
                    {
                        DisableEnabledRuntimeWindows(window);
                    }
                    else
                    {
                        HideRuntimeWindows();
                    }
                }

                // Show returns at once, so WindowShown is raised after the window is already
                // visible.
                window.Show();
                WindowShown?.Invoke(this,
                    new BaseWindowShowCloseEventArgs(window, window.IsModal, _windowToDisabledWindowsDictionary.Count));
            }
            else
            {
                // Same steps as the host branch above, but with no owner change.
                window.Closed -= OnWindowClosed;
                window.Closed += OnWindowClosed;

                if (BaseWindow.ShowModalTestMode && window.IsModal)
                {
                    if (window.IsRuntimeWindow())
                    {
                        DisableEnabledRuntimeWindows(window);
                    }
                    else
                    {
                        HideRuntimeWindows();
                    }
                }

                window.Show();
                WindowShown?.Invoke(this,
                    new BaseWindowShowCloseEventArgs(window, window.IsModal, _windowToDisabledWindowsDictionary.Count));
            }
        }

        private void EnableDisabledRuntimeWindows(BaseWindow window)
        {
            IList<IntPtr> handlesToEnable;
            // The lock covers only the dictionary lookup and removal; the handles are enabled
            // after it is released.
            lock (_lock)
            {
                // A window with no entry has nothing to re-enable, as when it is not a modal
                // runtime window or its entry was already removed.
                if (!_windowToDisabledWindowsDictionary.ContainsKey(window))
                {
                    return;
                }

                handlesToEnable = _windowToDisabledWindowsDictionary[window];
                _windowToDisabledWindowsDictionary.Remove(window);
            }

            foreach (var handle in handlesToEnable)
            {
                // Handles whose windows were destroyed while disabled are skipped.
                if (NativeWindowMethods.IsWindow(handle))
                {
                    NativeWindowMethods.EnableWindow(handle, true);
                }
            }
        }

        private void DisableEnabledRuntimeWindows(BaseWindow window)
        {
            List<IntPtr> handlesToDisable = new List<IntPtr>();
            foreach (Window win in Application.Current.FindAllRuntimeWindowsInApplication())
            {
                // The modal window itself is never disabled.
                if (window != win)
                {
                    IntPtr windowHandle = new WindowInteropHelper(win).Handle;
                    // Only windows that are enabled now are recorded, so windows that were already
                    // disabled stay disabled: with runtime windows B enabled and C disabled,
                    // opening A records only B, and closing A enables only B.
                    if (NativeWindowMethods.IsWindowEnabled(windowHandle))
                    {
                        handlesToDisable.Add(windowHandle);
                        NativeWindowMethods.EnableWindow(windowHandle, false);
                    }
                }
            }

            lock (_lock)
            {
                // The entry is keyed by the modal window so EnableDisabledRuntimeWindows can find
                // it when that window closes.
                _windowToDisabledWindowsDictionary[window] = handlesToDisable;
            }
        }

        /// <summary>
        /// Hides every runtime window found, without recording which ones were visible.
        /// </summary>
        private void HideRuntimeWindows()
        {
            foreach (Window win in Application.Current.FindAllRuntimeWindowsInApplication())
            {
                win.Hide();
            }
        }

        /// <summary>
        /// Shows every runtime window found, including any that were hidden before
        /// HideRuntimeWindows ran.
        /// </summary>
        private void ShowRuntimeWindows()
        {
            foreach (Window win in Application.Current.FindAllRuntimeWindowsInApplication())
            {
                win.Show();
            }
        }
    }
}
