using System.ComponentModel.Composition;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel.Design;
using NationalInstruments.Composition;
using System.ComponentModel.Composition.Hosting;
using NationalInstruments.Core;
using NationalInstruments.Shell.Pane;
using NationalInstruments.Shell.Design;
using NationalInstruments.UI.Docking;

namespace NationalInstruments.TestStandCOMPlugin.Interfaces
{
    /// <summary>
    /// Initializes the Shell at startup so that TestStand will get used to display windows
    /// and exit out with AppMainWindows.
    /// </summary>
    [PartMetadata("RootContainer", "")]
    [Export(typeof(IShellWindowInitializer))]
    internal class TSCOMPluginInitializer : IShellWindowInitializer
    {
        /// <summary>
        /// Resolves to whatever host the manager reports first on each access; throws if
        /// HostManager has not yet been set by InitializeShellWindow.
        /// </summary>
        internal static ICompositionHost LastHost
        {
            get
            {
                return HostManager.GetFirstHost();
            }
        }

        /// <summary>
        /// Gets and sets the host manager for the app being initialized.
        /// </summary>
        internal static ICompositionHostManager HostManager { get; set; }

        /// <summary>
        /// Run operations needed to initialize a window.
        /// </summary>
        /// <param name="editSite">The shell window edit site to initialize.</param>
        public void InitializeShellWindow(DocumentEditSite editSite)
        {
            // Only the first initialized window supplies the manager; later windows reuse it, so
            // every window composes into the same first host.
            if (HostManager == null)
            {
                HostManager = editSite.Host.GetSharedExportedValue<ICompositionHostManager>();
            }

            // Registering the window manager through a batch makes it the exported IWindowManager
            // for the host, so shell dialogs go through TestStand ownership logic.
            var batch = new CompositionBatch();
            batch.AddExportedValue<IWindowManager>(new TestStandWindowManager());

            LastHost.Compose(batch);

        }

        /// <summary>
        /// Do any necessary clean-up from initializing a window.
        /// </summary>
        /// <param name="editSite">The editSite that was initialized.</param>
        public void CleanUpInitializer(DocumentEditSite editSite)
        {
            // Nothing to clean up right now.
        }
    }

}
