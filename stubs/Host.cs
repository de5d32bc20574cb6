// Stand-in for the host application's SDK: composition, threads and the shell. A plain
// replacement that lets the plug-in run here, not the host's own code.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.GTemplateScripting;
using NationalInstruments.Shell;
using NationalInstruments.Shell.Pane;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.UI.Docking;

namespace NationalInstruments.Core
{
    public interface ICompositionHost
    {
        bool IsDisposed { get; }

        T GetSharedExportedValue<T>();

        void Compose(CompositionBatch batch);

        void SatisfyImportsOnce(object part);
    }

    /// <summary>
    /// The host runs on one thread here, so every activity continues on the caller's thread.
    /// </summary>
    public static class ActivityHelpers
    {
        public static ThreadPriority CurrentThreadPriority => Thread.CurrentThread.Priority;

        public static Task ContinueOnUI(ICompositionHost host, string activityName) => Task.CompletedTask;

        public static Task ContinueOnBackground(ICompositionHost host, ThreadPriority priority, string activityName) => Task.CompletedTask;
    }

    public static class Log
    {
        public static void WriteLine(string message) => Console.Error.WriteLine(message);
    }
}

namespace NationalInstruments.Composition
{
    public interface ICompositionHostManager
    {
        IEnumerable<ICompositionHost> Hosts { get; }

        ICompositionHost GetFirstHost();
    }

    /// <summary>
    /// Lists the hosts it has created, in the order they were created.
    /// </summary>
    public sealed class CompositionHostManager : ICompositionHostManager
    {
        private readonly List<ICompositionHost> _hosts = new List<ICompositionHost>();

        public IEnumerable<ICompositionHost> Hosts => _hosts;

        public ICompositionHost GetFirstHost() => _hosts.FirstOrDefault();

        public CompositionHost CreateHost()
        {
            var host = new CompositionHost(this);
            _hosts.Add(host);
            return host;
        }
    }

    /// <summary>
    /// A host over a MEF container that holds the host's own parts: the document manager, the host
    /// manager and the scripting engine.
    /// </summary>
    public sealed class CompositionHost : ICompositionHost, IDisposable
    {
        private readonly CompositionContainer _container = new CompositionContainer(new TypeCatalog(typeof(DocumentManager), typeof(MocScriptor)));

        internal CompositionHost(ICompositionHostManager manager)
        {
            var batch = new CompositionBatch();
            batch.AddExportedValue<ICompositionHost>(this);
            batch.AddExportedValue(manager);
            _container.Compose(batch);
        }

        public bool IsDisposed { get; private set; }

        public T GetSharedExportedValue<T>() => _container.GetExportedValue<T>();

        public void Compose(CompositionBatch batch) => _container.Compose(batch);

        public void SatisfyImportsOnce(object part) => _container.SatisfyImportsOnce(part);

        public void Dispose()
        {
            _container.Dispose();
            IsDisposed = true;
        }
    }
}

namespace NationalInstruments.GTemplateScripting
{
    public interface IMocScriptor
    {
    }

    [Export(typeof(IMocScriptor))]
    public sealed class MocScriptor : IMocScriptor
    {
    }
}

namespace NationalInstruments.UI.Docking
{
    /// <summary>
    /// The edit site of one shell window.
    /// </summary>
    public sealed class DocumentEditSite
    {
        public DocumentEditSite(ICompositionHost host)
        {
            Host = host;
        }

        public ICompositionHost Host { get; }
    }
}

namespace NationalInstruments.Shell.Design
{
    public interface IShellWindowInitializer
    {
        void InitializeShellWindow(DocumentEditSite editSite);

        void CleanUpInitializer(DocumentEditSite editSite);
    }
}

namespace NationalInstruments.Shell
{
    public interface IDocumentManager
    {
        string ActiveProjectStoragePath { get; }

        Project ActiveProject { get; }

        Task OpenProjectAsync(bool interactive, object owner, string path);

        void BindDocument(Envoy envoy);
    }
}

namespace NationalInstruments.Shell.Pane
{
    /// <summary>
    /// Opens a project file into the in-memory model and keeps its path exactly as given.
    /// </summary>
    [Export(typeof(IDocumentManager))]
    public sealed class DocumentManager : IDocumentManager
    {
        public string ActiveProjectStoragePath { get; private set; }

        public Project ActiveProject { get; private set; }

        public Task OpenProjectAsync(bool interactive, object owner, string path)
        {
            // A path with no file opens nothing.
            if (File.Exists(path))
            {
                ActiveProject = Project.Load(path);
                ActiveProjectStoragePath = path;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// There is no editor here, so a document has nothing to be bound to.
        /// </summary>
        public void BindDocument(Envoy envoy)
        {
        }
    }
}
