/*
 * Exposes a COM-visible, shared MEF export that scripts the editor from outside: it opens or
 * reuses projects, switches component configurations to a library subtype, adds method calls,
 * controls, connector-pane terminals and property nodes to VIs, and lists node libraries, classes
 * and properties. Most public entry points block on a private async worker through Wait or Result
 * and turn an AggregateException into an InvalidOperationException whose message carries the
 * innermost cause and whose Source holds the full exception text. The async workers move to the UI
 * thread through ActivityHelpers before touching the model, and several move back to the
 * background when done. All work goes through the static TSCOMPluginInitializer.LastHost, which
 * must be set before construction for the instance to be valid. Opening a project makes it the
 * active project that the later class and property lookups read.
 */
using NationalInstruments.AutoLayout;
using NationalInstruments.CommonModel;
using NationalInstruments.ComponentEditor.SourceModel;
using NationalInstruments.Compiler.SourceModel.DfirNodes.MocCompiler;
using NationalInstruments.Compiler.SourceModel.DfirNodes.VICompiler;
using NationalInstruments.Compiler.Services;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.GTemplateScripting;
using NationalInstruments.Linking;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.Restricted;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.Shell;
using NationalInstruments.VI.Design;
using NationalInstruments.VI.SourceModel;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace NationalInstruments.TestStandCOMPlugin.Interfaces
{
    [Export(typeof(ITestStandNXGUtilities))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid(ClassId)]
    [ComVisible(true)]
    public sealed partial class TSNXGUtilities : ITestStandNXGUtilities
    {
        /// <summary>
        /// Passed to the Guid attribute on the class, so this value is the COM class identity that
        /// clients create the object by.
        /// </summary>
        internal const string ClassId = "0A5AA474-2770-42FC-A1BF-17CE81266E6B";
        internal const string InterfaceId = "BD691DD3-1CC8-4995-9245-530A8837AB6D";
        internal const string NodeOptionsInterfaceId = "B301DC16-290C-4B01-B18F-D138B54FE59B";
        internal const string NodeDirectionInterfaceId = "B5145ED5-460A-41E4-957D-E45FC9C0C713";
        /// <summary>
        /// Assigned only in the constructor, by casting the imported scripting engine to
        /// MocScriptor. It stays null when no host existed at construction or when the import is
        /// another implementation, and IsValid reports exactly that.
        /// </summary>
        private readonly MocScriptor _scriptEngine;
        /// <summary>
        /// Static, so a handle passed to SetAppMainWindowHandle on any instance is shared by every
        /// instance, and the last call wins.
        /// </summary>
        internal static UInt64 AppMainWindowHandle;

        /// <summary>
        /// Filled by SatisfyImportsOnce in the constructor; it is left unset when there was no host
        /// to satisfy it.
        /// </summary>
        [Import(typeof(IMocScriptor))]
        internal IMocScriptor ScriptingEngine { get; set; }

        /// <summary>
        /// Imports are satisfied only when a host has already been recorded. A COM client that
        /// creates the object before that gets an instance whose IsValid is false.
        /// </summary>
        public TSNXGUtilities()
        {
            if (TSCOMPluginInitializer.LastHost != null)
            {
                TSCOMPluginInitializer.LastHost.SatisfyImportsOnce(this);
                _scriptEngine = ScriptingEngine as MocScriptor;
            }
        }

        public bool IsValid
        {
            get { return _scriptEngine != null; }
        }

        /// <summary>
        /// Opens or reuses the project at projectPath, then blocks until the configuration update
        /// finishes. A missing project surfaces from OpenProject as an InvalidOperationException,
        /// which lands in the general handler below rather than the aggregate one.
        /// </summary>
        public void UpdateBuildTargetsToGLL(string projectPath)
        {
            try
            {
                var project = OpenProject(projectPath);

                if (project != null)
                {
                    // Blocking on the task surfaces async failures as an AggregateException, which
                    // the handler below unwraps.
                    UpdateAllComponentBuildTargetsToGLL(project).Wait();
                }
            }
            catch (AggregateException aggregateException)
            {
                // The method name is read by reflection at run time, and GetBaseException reaches
                // the innermost exception, so the caller sees the root cause rather than the task
                // wrapper.
                throw new InvalidOperationException($"Error thrown in {MethodBase.GetCurrentMethod().Name} - {aggregateException.GetBaseException().Message}")
                {
                    Source = aggregateException.ToString()
                };
            }
            catch (Exception ex)
            {
                // Non-aggregate failures, including the InvalidOperationException that OpenProject
                // raises, are written to the console and rethrown unchanged.
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Walks the default build spec of each child scope. For each component file it references,
        /// every configuration whose subtype XmlName is not "G Library" is switched to a new
        /// GLibraryComponentSubtype. Each change gets its own committed transaction. The result is
        /// true whenever no exception occurs, so it only signals completion.
        /// </summary>
        internal async Task<bool> UpdateAllComponentBuildTargetsToGLL(Project project)
        {
            try
            {
                // Model edits and transactions run on the UI thread. The switch back at the end is
                // reached only when the loop finishes without throwing.
                await ActivityHelpers.ContinueOnUI(TSCOMPluginInitializer.LastHost, "UpdateAllComponentBuildTargetsToGLL");

                foreach (var childScope in project.ChildScopes)
                {
                    // Each child scope is cast to ITargetScopeService, so a scope that does not
                    // implement it throws InvalidCastException. Scopes without a default build
                    // spec are skipped below.
                    Envoy defaultBuildSpec = DefaultComponentHelpers.GetDefaultBuildSpecEnvoy((ITargetScopeService)childScope);

                    if (defaultBuildSpec != null)
                    {
                        foreach (var component in defaultBuildSpec.Envoys)
                        {
                            // Only source-file references are treated as components here.
                            // OpenProject has already awaited LoadAsync on these same references
                            // before this runs.
                            if (component.IsSourceFileReference())
                            {
                                foreach (var componentConfiguration in ((ComponentDefinition)component.ReferenceDefinition).Configurations)
                                {
                                    if (componentConfiguration.ComponentSubtype.XmlName != "G Library")
                                    {
                                        // Tagged as an engineering change. Because there is one
                                        // transaction per configuration, each subtype switch
                                        // commits on its own.
                                        using (var transaction = ((Element)componentConfiguration).TransactionManager.BeginTransaction("Update Build target", TransactionPurpose.EngineeringChange))
                                        {
                                            componentConfiguration.SetComponentSubtype(new GLibraryComponentSubtype());
                                            transaction.Commit();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                await ActivityHelpers.ContinueOnBackground(TSCOMPluginInitializer.LastHost, ActivityHelpers.CurrentThreadPriority, "UpdateAllComponentBuildTargetsToGLL");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Normalizes the user-facing target name, opens the project so it becomes active, then
        /// blocks on the drop-and-wire step. For example, "This Computer" becomes "DevSystem",
        /// while any other name passes through unchanged.
        /// </summary>
        public void CreateWrapperVIandAddToProject(string projectPath, string viQualifiedName, string destVIPath, string targetName)
        {
            try
            {
                if (targetName.ToLower().Equals("this computer"))
                {
                    targetName = "DevSystem";
                }

                // The returned project is discarded. The call runs for its side effects,
                // activating the project and force-loading its components, and it throws when no
                // host reports the path.
                OpenProject(projectPath);
                DropVIandCreateControlsAsync(viQualifiedName, destVIPath, targetName).Wait();
            }
            catch (AggregateException aggregateException)
            {
                throw new InvalidOperationException($"Error thrown in {MethodBase.GetCurrentMethod().Name} - {aggregateException.GetBaseException().Message}")
                {
                    Source = aggregateException.ToString()
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// A synchronous wrapper over OpenProjectAsync. Reading Result wraps failures, so a missing
        /// project reaches callers as an InvalidOperationException carrying the
        /// FileNotFoundException message.
        /// </summary>
        private Project OpenProject(string projectPath)
        {
            try
            {
                return OpenProjectAsync(projectPath).Result;
            }
            catch (AggregateException aggregateException)
            {
                throw new InvalidOperationException($"Error thrown in {MethodBase.GetCurrentMethod().Name} - {aggregateException.GetBaseException().Message}")
                {
                    Source = aggregateException.ToString()
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// First scans every live composition host for one whose active project is stored at
        /// projectPath, and returns that project after loading its components. Otherwise it asks
        /// the last host's document manager to open the file, then scans all hosts again in the
        /// same way. When a project is returned, the method stays on the UI thread it switched to.
        /// </summary>
        private async Task<Project> OpenProjectAsync(string projectPath)
        {
            try
            {
                await ActivityHelpers.ContinueOnUI(TSCOMPluginInitializer.LastHost, "OpenProjectAsync");

                foreach (var compositionHost in TSCOMPluginInitializer.LastHost.GetSharedExportedValue<ICompositionHostManager>().Hosts)
                {
                    // Disposed hosts are skipped before their document manager is queried. The
                    // path comparison is ordinal and ignores case, so "C:\P\a.lvproject" matches
                    // "c:\p\A.lvproject", but a relative path or different separators do not
                    // match.
                    if (!compositionHost.IsDisposed &&
                        projectPath.Equals(compositionHost.GetSharedExportedValue<IDocumentManager>().ActiveProjectStoragePath, StringComparison.OrdinalIgnoreCase))
                    {
                        var activeProject = compositionHost.GetSharedExportedValue<IDocumentManager>().ActiveProject;
                        foreach (var childScope in activeProject.ChildScopes)
                        {
                            // The components of every child scope are loaded before the project is
                            // returned, so callers can read component definitions straight away.
                            await ForceLoadAllComponents((ITargetScopeService)childScope);
                        }

                        return activeProject;
                    }
                }

                // Reached only when no live host already has this project active.
                await TSCOMPluginInitializer.LastHost.GetSharedExportedValue<IDocumentManager>().OpenProjectAsync(false, null, projectPath);

                foreach (var compositionHost in TSCOMPluginInitializer.LastHost.GetSharedExportedValue<ICompositionHostManager>().Hosts)
                {
                    if (!compositionHost.IsDisposed && projectPath.Equals(compositionHost.GetSharedExportedValue<IDocumentManager>().ActiveProjectStoragePath, StringComparison.OrdinalIgnoreCase))
                    {
                        var openedProject = compositionHost.GetSharedExportedValue<IDocumentManager>().ActiveProject;
                        foreach (var childScope in openedProject.ChildScopes)
                        {
                            await ForceLoadAllComponents((ITargetScopeService)childScope);
                        }

                        return openedProject;
                    }
                }

                // Reached only when no host reports the path even after opening it. The thread
                // switches back to the background before the FileNotFoundException is thrown.
                await ActivityHelpers.ContinueOnBackground(TSCOMPluginInitializer.LastHost, ActivityHelpers.CurrentThreadPriority, "OpenProjectAsync");

                throw new FileNotFoundException("Project File not found", projectPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Awaits LoadAsync on each source-file reference in the scope's default build spec, one at
        /// a time. A scope with no default build spec does nothing. The result is always true and
        /// carries no information.
        /// </summary>
        private static async Task<bool> ForceLoadAllComponents(ITargetScopeService targetScope)
        {
            Envoy defaultBuildSpec = DefaultComponentHelpers.GetDefaultBuildSpecEnvoy(targetScope);
            if (defaultBuildSpec == null)
            {
                return true;
            }

            foreach (var item in defaultBuildSpec.Envoys)
            {
                if (item.IsSourceFileReference())
                {
                    await item.LoadAsync();
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same target normalization and project opening as
        /// CreateWrapperVIandAddToProject, then blocks on building the property-node wrapper. The
        /// returned string is always empty, and failures arrive only as exceptions.
        /// </summary>
        public string CreatePropertyNodeWrapperVIandAddToProject(string projectPath, string destVIPath, string targetName, string udrNamespace, string udrClassName,
            string[] propertyPaths, NodeDirection[] directions)
        {
            try
            {
                if (targetName.ToLower().Equals("this computer"))
                {
                    targetName = "DevSystem";
                }

                OpenProject(projectPath);
                DropUDRandCreatePropertyNodeAsync(destVIPath, targetName, udrNamespace, udrClassName, propertyPaths ,directions).Wait();
            }
            catch (AggregateException aggregateException)
            {
                throw new InvalidOperationException($"Error thrown in {MethodBase.GetCurrentMethod().Name} - {aggregateException.GetBaseException().Message}")
                {
                    Source = aggregateException.ToString()
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }

            return "";
        }

        /// <summary>
        /// Adds a new VI with the given qualified name to the active project and binds its envoy to
        /// the document manager, both inside one user-change transaction. It works on
        /// documentManager.ActiveProject, so the intended project must already be active, as
        /// OpenProject arranges.
        /// </summary>
        private async Task<ILockedSourceFile> CreateVIAsync(IDocumentManager documentManager, string viName)
        {
            await ActivityHelpers.ContinueOnUI(TSCOMPluginInitializer.LastHost, "CreateVIAsync");

            ILockedSourceFile viFile;
            using (var transaction = documentManager.ActiveProject.TransactionManager.BeginTransaction("Create New VI", TransactionPurpose.UserChange))
            {
                viFile = documentManager.ActiveProject.AddNewVI(new QualifiedName(viName));
                documentManager.BindDocument(viFile.Envoy);
                
                transaction.Commit();
            }

            await ActivityHelpers.ContinueOnBackground(TSCOMPluginInitializer.LastHost, ActivityHelpers.CurrentThreadPriority, "CreateVIAsync");

            return viFile;            
        }

        /// <summary>
        /// Produces a component namespace rather than a VI. It finds the target scope named
        /// targetName, picks the component named by the .gcomp segment of viPath from that scope's
        /// default build spec, loads it, and returns the namespace that matches the folders under
        /// the component. When no namespace matches, it falls back to the root namespace.
        /// </summary>
        private async Task<Envoy> GetEnvoy(IDocumentManager documentManager, string viPath, string targetName)
        {
            try
            {
                await ActivityHelpers.ContinueOnUI(TSCOMPluginInitializer.LastHost, "GetEnvoy");

                // Scope names are compared as QualifiedName values built from the whole
                // targetName, so "DevSystem" matches a scope whose name is that single part.
                var targetScope = (ITargetScopeService)documentManager.ActiveProject.ChildScopes.FirstOrDefault(scope => scope.Name == new QualifiedName(targetName));
                if (targetScope == null)
                {
                    // A missing target is reported as a NullReferenceException naming the target.
                    // Like every failure in this method, it is written to the console and
                    // rethrown.
                    throw new NullReferenceException($"Unable to obtain TargetScope for Component under target - {targetName}");
                }

                // Only the part from the segment containing "gcomp" onward is used. For
                // "C:\p\Lib.gcomp\Sub\A.gvi", componentName is "Lib.gcomp" and
                // namespacePath is "Lib\Sub". Segments containing "gvi" are skipped, and
                // segments before the component are ignored.
                var pathSegments = viPath.Split(Path.DirectorySeparatorChar);
                var componentName = string.Empty;
                var namespacePath = string.Empty;
                foreach (var segment in pathSegments)
                {
                    if (componentName.IsEmpty())
                    {
                        if (segment.Contains("gcomp"))
                        {
                            componentName = segment;
                            namespacePath = Path.GetFileNameWithoutExtension(componentName);
                        }
                    }
                    else
                    {
                        if (!segment.Contains("gvi"))
                        {
                            namespacePath = Path.Combine(namespacePath, segment);
                        }
                    }
                }

                var defaultBuildSpec = DefaultComponentHelpers.GetDefaultBuildSpecEnvoy(targetScope);
                // The envoy name is compared against the whole path segment, extension included,
                // for example "Lib.gcomp".
                var component = defaultBuildSpec.Envoys.FirstOrDefault(e => e.Name.Equals(componentName));
                if (component == null)
                {
                    throw new NullReferenceException($"Unable to obtain Component - {componentName} under target - {targetName}");
                }

                // The locked source file is disposed when this block ends, including on both
                // returns below, so the namespace is chosen while the file is held.
                using (var lsf = await component.LoadAsync())
                {
                    if (lsf is null)
                    {
                        throw new ArgumentNullException(nameof(lsf));
                    }
                    var componentDefinition = (ComponentDefinition)component.ReferenceDefinition;
                    // && binds tighter than ||. A single-part namespace matches only when no
                    // namespace path was collected; otherwise a namespace matches when its
                    // relative name equals the collected path split on the directory separator
                    // that Path.Combine joined it with.
                    var matchingNamespace = componentDefinition.GetDescendantComponentNamespaces()
                        .FirstOrDefault(compNamespace => compNamespace.Name.IsSingle && namespacePath.IsEmpty() || compNamespace.MakeRelativeDependencyName() == new QualifiedName(namespacePath.Split(Path.DirectorySeparatorChar)));
                    if (matchingNamespace == null)
                    {
                        // When no descendant namespace matches, the component's root namespace is
                        // returned instead of an error.
                        return componentDefinition.RootNamespace;
                    }

                    return matchingNamespace;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// For each terminal, this creates a control when the terminal is an input and an indicator
        /// for any other direction, then adds a data accessor and wires it to the terminal. Each
        /// terminal gets its own user-change transaction, and its merge script is awaited before
        /// that transaction opens.
        /// </summary>
        internal async Task CreateControlsAndIndicatorsAsync(IEnumerable<WireableTerminal> wireableTerminals)
        {
            await ActivityHelpers.ContinueOnUI(TSCOMPluginInitializer.LastHost, "CreateControlsAndIndicatorsAsync");

            foreach (var wireableTerminal in wireableTerminals)
            {
                // The connectable's ICreateControls implementation takes precedence over the
                // terminal's own. If neither implements it, null is passed along unchanged.
                var createControl = wireableTerminal.Connectable as ICreateControls ?? wireableTerminal as ICreateControls;
                var directionality = wireableTerminal.Direction == Direction.Input ? Directionality.Control : Directionality.Indicator;

                var mergeScript = await wireableTerminal.CreateControlMergeScriptAsync(createControl, directionality);
                using (var transaction = wireableTerminal.TransactionManager.BeginTransaction("Create Control", TransactionPurpose.UserChange))
                {
                    var dataAccessor = DataAccessor.CreateFromTerminal(wireableTerminal, wireableTerminal.Direction == Direction.Input, createControl, mergeScript);
                    dataAccessor.DataItem.AdaptToDiagramType = true;
                    wireableTerminal.Diagram.WireWithin(wireableTerminal, dataAccessor.Terminal);
                    transaction.Commit();
                }
            }

            await ActivityHelpers.ContinueOnBackground(TSCOMPluginInitializer.LastHost, ActivityHelpers.CurrentThreadPriority, "CreateControlsAndIndicatorsAsync");
        }

        /// <summary>
        /// Adds a new method-call node that targets sourceVI to destVI's block diagram in one
        /// engineering-change transaction, and returns the node for later wiring. Both arguments
        /// are checked for null before any thread switch.
        /// </summary>
        internal async Task<MethodCall> DropVIAsync(VirtualInstrument sourceVI, VirtualInstrument destVI)
        {
            if (sourceVI == null)
            {
                throw new ArgumentNullException(nameof(sourceVI));
            }

            if (destVI == null)
            {
                throw new ArgumentNullException(nameof(destVI));
            }

            await ActivityHelpers.ContinueOnUI(TSCOMPluginInitializer.LastHost, "DropVIAsync");

            var methodCall = MocCommonMethodCall.Create(ElementCreateInfo.ForNew);
            using (var transaction = destVI.BlockDiagram.TransactionManager.BeginTransaction("Drop VI", TransactionPurpose.EngineeringChange))
            {
                // The call target is set before the node joins the diagram, and both steps sit
                // inside the same transaction.
                methodCall.Target = sourceVI.Envoy.GetMethodCallTarget().Name;
                destVI.BlockDiagram.AddNode(methodCall);

                transaction.Commit();
            }

            await ActivityHelpers.ContinueOnBackground(TSCOMPluginInitializer.LastHost, ActivityHelpers.CurrentThreadPriority, "DropVIAsync");

            return methodCall;
        }

        /// <summary>
        /// Numbers controls and indicators separately, in front-panel child order. For example,
        /// with children Control A, Indicator X and Control B, the calls use input positions 0 and
        /// 1 and output position 0. Any label whose owner is not a control is treated as an
        /// indicator.
        /// </summary>
        internal async Task<bool> ConnectControlsAndIndicatorsToConnectorPaneAsync(VirtualInstrument vi)
        {
            if (vi is null)
            {
                throw new ArgumentNullException(nameof(vi));
            }

            var success = true;
            uint controlPosition = 0;
            uint indicatorPosition = 0;

            foreach (var label in vi.FrontPanel.Children.OfType<LabelModel>())
            {
                if (label.LabelOwner.GetDirection() == Directionality.Control)
                {
                    // A failed connection does not stop the loop and still uses up its position.
                    // The &= makes the overall result true only if every label connected.
                    success &= await ConnectToConnectorPaneAsync(vi, label.Text, controlPosition, Direction.Input, ParameterCallUsage.Optional);
                    controlPosition++;
                }
                else
                {
                    success &= await ConnectToConnectorPaneAsync(vi, label.Text, indicatorPosition, Direction.Output, ParameterCallUsage.Optional);
                    indicatorPosition++;
                }
            }
            return success;
        }

        /// <summary>
        /// Looks up the data item by control name and grows the left side (input) or right side
        /// (output) of the connector pane until a slot exists at terminalPosition. It then clears
        /// the name from any terminal that already holds it and binds the item to the terminal at
        /// the computed hotspot. When no data item matches, it logs and returns false without
        /// touching the pane.
        /// </summary>
        internal async Task<bool> ConnectToConnectorPaneAsync(VirtualInstrument vi, string controlName, uint terminalPosition, Direction direction, ParameterCallUsage usage)
        {
            if (vi is null)
            {
                throw new ArgumentNullException(nameof(vi));
            }

            await ActivityHelpers.ContinueOnUI(TSCOMPluginInitializer.LastHost, "ConnectToConnectorPaneAsync");

            var success = false;
            // Only the first data item with this name is used.
            var diagramParameter = vi.MatchingDataItems(controlName).FirstOrDefault();
            if (diagramParameter is object)
            {
                using (var transaction = vi.TransactionManager.BeginTransaction("ConnectToConnectorPane", TransactionPurpose.UserChange))
                {
                    SMPoint terminalHotSpot;

                    if (direction == Direction.Input)
                    {
                        int allInputTerminals = 0;
                        foreach (var terminal in vi.ConnectorPane.Terminals)
                        {
                            // Only terminals on the left side are counted here, and new ones are
                            // added on that side, so the hotspot for terminalPosition can be found
                            // afterwards.
                            allInputTerminals = terminal.Side == TerminalSide.Left ? allInputTerminals + 1 : allInputTerminals;
                        }

                        if (terminalPosition >= allInputTerminals)
                        {
                            // With 2 left terminals and terminalPosition 3, i runs 0 and 1, so 2
                            // terminals are added for 4 in all and positions 0 to 3 exist. When
                            // terminalPosition equals the count, exactly one terminal is added.
                            for (var i = 0; i <= (terminalPosition - allInputTerminals); i++) // Adding any number of extra terminals
                            {
                                vi.ConnectorPane.AddTerminal(TerminalSide.Left);
                            }
                        }

                        // The hotspot is computed from size and position only, so it must coincide
                        // with a hotspot that a terminal on the pane actually has. The First
                        // lookup below throws if none does.
                        terminalHotSpot = TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Small, terminalPosition);
                    }
                    else
                    {
                        int allOutputTerminals = 0;
                        foreach (var terminal in vi.ConnectorPane.Terminals)
                        {
                            // Only terminals on the right side are counted here, and new ones are
                            // added on that side, mirroring the input branch.
                            allOutputTerminals = terminal.Side == TerminalSide.Right ? allOutputTerminals + 1 : allOutputTerminals;
                        }

                        if (terminalPosition >= allOutputTerminals)
                        {
                            for (var i = 0; i <= (terminalPosition - allOutputTerminals); i++) // Adding any number of extra terminals
                            {
                                vi.ConnectorPane.AddTerminal(TerminalSide.Right);
                            }
                        }

                        // Output hotspots also depend on the pane width, which is read after any
                        // new terminals were added.
                        terminalHotSpot = TerminalHotspots.CreateOutputTerminalHotspot(TerminalSize.Small, vi.ConnectorPane.Width, terminalPosition);
                    }

                    // If a terminal already carries a parameter with this name, the first such
                    // terminal is cleared, so rebinding a control to a new slot does not leave it
                    // on two terminals.
                    if (vi.ConnectorPane.Terminals.Where(term => term.Parameter != null).Select(term => term.Parameter.Name).ToList().Contains(controlName))
                    {
                        vi.ConnectorPane.Terminals.Where(t => t.Parameter != null).Where(t => t.Parameter.Name == controlName).First().Parameter = null;
                    }

                    var hotspotTerminal = vi.ConnectorPane.Terminals.First(t => t.Hotspot == terminalHotSpot);
                    // Call usage is set before binding. Call direction is then copied from the
                    // parameter's PreferredDirection, and GrowIfNecessary runs on the pane, all
                    // inside the same transaction.
                    diagramParameter.CallUsage = usage;
                    hotspotTerminal.Parameter = diagramParameter;
                    diagramParameter.CallDirection = diagramParameter.PreferredDirection;
                    vi.ConnectorPane.GrowIfNecessary();

                    transaction.Commit();
                }
                success = true;
            }
            else
            {
                success = false;
                Log.WriteLine("MocScriptor.ConnectToConnectorPane error: Control not found: " + controlName);
            }

            await ActivityHelpers.ContinueOnBackground(TSCOMPluginInitializer.LastHost, ActivityHelpers.CurrentThreadPriority, "ConnectToConnectorPaneAsync");

            return success;
        }

        /// <summary>
        /// Splits udrClassName on "::", resolves it in the active target's default build-spec
        /// scope, and takes the data type of the first match as the node's instance type. It then
        /// adds a property node with one row per property path. For paths ["A", "B"] and directions
        /// [d0, d1], the node gets two rows, and row i receives path i and direction i.
        /// </summary>
        internal async Task<PropertyNode> CreatePropertyNodeAsync(VirtualInstrument vi, string udrNamespace, string udrClassName, string[] propertyPaths, NodeDirection[] directions)
        {
            if (vi is null)
            {
                throw new ArgumentNullException(nameof(vi));
            }

            await ActivityHelpers.ContinueOnUI(TSCOMPluginInitializer.LastHost, "CreatePropertyNodeAsync");

            var propertyNode = PropertyNode.Create(ElementCreateInfo.ForNew);

            // For example, "X::Y" becomes the two-part name X, Y, and a name without "::" stays a
            // single part.
            QualifiedName qualifiedClassName = new QualifiedName(udrClassName.Split(new string[] { "::" }, StringSplitOptions.None));
            var targetScope = DefaultComponentHelpers.GetDefaultBuildSpecScope(TSCOMPluginInitializer.LastHost.GetSharedExportedValue<IDocumentManager>().ActiveProject.ActiveTarget).TargetScope;
            var matches = await targetScope.ResolveAsync(qualifiedClassName);
            // Only the first resolve result is considered. If it is missing or is not a UdrClass,
            // a NullReferenceException names the class.
            var udrClass = matches.FirstOrDefault()?.ReferenceDefinition as UdrClass;
            if (udrClass == null)
            {
                throw new NullReferenceException($"Unable to obtain class - {udrClassName}");
            }
            NIType type = MocCommon.SourceModel.TypeDefinitionHelpers.GetDataTypeFromCacheOrCreate(udrClass);

            using (var transaction = vi.TransactionManager.BeginTransaction("Create Property Node", TransactionPurpose.EngineeringChange))
            {
                // The node is added to the diagram before its type and row count are set.
                // SetVerticalChunkCount grows the node upward to propertyPaths.Length rows, which
                // the loop then fills by semantic order.
                vi.BlockDiagram.AddNode(propertyNode);
                propertyNode.InstanceDataType = type;
                propertyNode.SetVerticalChunkCount(propertyPaths.Length, GrowNodeResizeDirection.Up);
                    
                // directions must have at least as many entries as propertyPaths, because both
                // arrays are indexed by the same i.
                for (int i = 0; i < propertyPaths.Length; i++)
                {
                    var propertyItemTerminal = propertyNode.PropertyItemTerminalsInSemanticOrder.ElementAt(i);
                    propertyItemTerminal.Property = new PropertyItem(propertyPaths[i]);
                    // NodeDirection is converted to Direction by its underlying numeric value.
                    propertyItemTerminal.Direction = (Direction)directions[i];
                    propertyNode.AddTerminal(propertyItemTerminal);
                }

                transaction.Commit();
            }

            await ActivityHelpers.ContinueOnBackground(TSCOMPluginInitializer.LastHost, ActivityHelpers.CurrentThreadPriority, "CreatePropertyNodeAsync");

            return propertyNode;
        }

        /// <summary>
        /// Overwrites the static handle shared by all instances.
        /// </summary>
        public void SetAppMainWindowHandle(UInt64 appMainWindow)
        {
            AppMainWindowHandle = appMainWindow;
        }

        /// <summary>
        /// Returns two fixed parallel arrays: typeNames[i] is the user-visible form of a qualified
        /// name, and displayNames[i] is its label. For example, index 0 pairs the VISA name with
        /// "VISA". Adding a library means adding an entry to both arrays at the same index.
        /// </summary>
        public void GetNodeLibraries(out string[] typeNames, out string[] displayNames)
        {
            typeNames = new string[]{ new QualifiedName("NI", "VISA", "Visa.udr", "Instr").ToUserVisibleString(),
                                      new QualifiedName("Ivi", "ACPwr", "IviACPwr.udr", "IviACPwr").ToUserVisibleString(),
                                      new QualifiedName("Ivi", "Counter", "IviCounter.udr", "IviCounter").ToUserVisibleString(),
                                      new QualifiedName("Ivi", "DCPwr", "IviDCPwr.udr", "IviDCPwr").ToUserVisibleString(),
                                      new QualifiedName("Ivi", "Digitizer", "IviDigitizer.udr", "IviDigitizer").ToUserVisibleString(),
                                      new QualifiedName("Ivi", "Dmm", "IviDmm.udr", "IviDmm").ToUserVisibleString(),
                                      new QualifiedName("Ivi", "Downconverter", "IviDownconverter.udr", "IviDownconverter").ToUserVisibleString(),
                                      new QualifiedName("Ivi", "Fgen", "IviFgen.udr", "IviFgen").ToUserVisibleString(),                                                                                                                                                
                                      new QualifiedName("NI", "DAQmx", "Types.udr", "Task").ToUserVisibleString(),
                                      new QualifiedName("NI", "Vision", "IMAQdx", "IMAQdx.udr", "IMAQdx").ToUserVisibleString()};
            
            displayNames = new string[]{"VISA",
                                        "iviACPower",
                                        "iviCounter",
                                        "iviDCPower",
                                        "iviDigitizer",
                                        "iviDMM",
                                        "iviDownconverter",
                                        "iviFgen",
                                        "DAQmx",
                                        "IMAQ"};                        
        }        

        /// <summary>
        /// Blocks on the async lookup and unpacks its tuple. Item1 holds class names and Item2
        /// holds long names, which is the reverse of the out-parameter order here.
        /// </summary>
        public void GetClassesForNodeLibrary(string typeName, out string[] longNames, out string[] classNames)
        {
            try
            {
                var result = GetClassesForNodeLibraryAsync(typeName).Result;
                longNames = result.Item2;
                classNames = result.Item1;
            }
            catch (AggregateException aggregateException)
            {
                throw new InvalidOperationException($"Error thrown in {MethodBase.GetCurrentMethod().Name} - {aggregateException.GetBaseException().Message}")
                {
                    Source = aggregateException.ToString()
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Splits typeName on "::" and awaits resolving that name in the active target's default
        /// build-spec scope before listing the UDR classes in that namespace. classNames[i] and
        /// longNames[i] describe the same class, and a namespace with no classes yields two empty
        /// arrays.
        /// </summary>
        private async Task<Tuple<string[], string[]>> GetClassesForNodeLibraryAsync(string typeName)
        {
            try
            {
                await ActivityHelpers.ContinueOnUI(TSCOMPluginInitializer.LastHost, "GetClassesForNodeLibraryAsync");

                var qualifiedTypeName = new QualifiedName(typeName.Split(new string[] { "::" }, StringSplitOptions.None));
                var project = TSCOMPluginInitializer.LastHost.GetSharedExportedValue<IDocumentManager>().ActiveProject;
                var targetScope = DefaultComponentHelpers.GetDefaultBuildSpecScope(project.ActiveTarget).TargetScope;
                await targetScope.ResolveAsync(qualifiedTypeName);

                var udrClasses = targetScope.GetUdrClassesInNamespace(qualifiedTypeName).ToArray();
                var classNames = new string[udrClasses.Length];
                var longNames = new string[udrClasses.Length];
                int index = 0;
                foreach (var udrClass in udrClasses)
                {
                    classNames[index] = udrClass.AbsoluteName.ToUserVisibleString();
                    longNames[index] = udrClass.LongName;
                    index++;
                }

                return new Tuple<string[], string[]>(classNames, longNames);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Blocks on the async property lookup and copies its six parallel arrays to the out
        /// parameters in tuple order.
        /// </summary>
        public void GetPropertiesForNodeClass(string typeName, string className, out string[] longNames, out string[] shortNames, out string[] dataTypeNames, out string[] uniqueIDs, out string[] helpDescriptions, out NodeOptions[] options)
        {
            try
            {
                var result = GetPropertiesForNodeClassAsync(typeName, className).Result;
                longNames = result.Item1;
                shortNames = result.Item2;
                dataTypeNames = result.Item3;
                uniqueIDs = result.Item4;
                helpDescriptions = result.Item5;
                options = result.Item6;
            }
            catch (AggregateException aggregateException)
            {
                throw new InvalidOperationException($"Error thrown in {MethodBase.GetCurrentMethod().Name} - {aggregateException.GetBaseException().Message}")
                {
                    Source = aggregateException.ToString()
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Finds the first class in the namespace whose user-visible absolute name equals
        /// className, ignoring case, and returns six parallel arrays with one entry per property. A
        /// class with no properties and an unmatched class both yield empty arrays.
        /// </summary>
        private async Task<Tuple<string[], string[], string[], string[], string[], NodeOptions[]>> GetPropertiesForNodeClassAsync(string typeName, string className)
        {
            try
            {
                await ActivityHelpers.ContinueOnUI(TSCOMPluginInitializer.LastHost, "GetPropertiesForNodeClassAsync");

                var qualifiedTypeName = new QualifiedName(typeName.Split(new string[] { "::" }, StringSplitOptions.None));
                var project = TSCOMPluginInitializer.LastHost.GetSharedExportedValue<IDocumentManager>().ActiveProject;
                var targetScope = DefaultComponentHelpers.GetDefaultBuildSpecScope(project.ActiveTarget).TargetScope;
                await targetScope.ResolveAsync(qualifiedTypeName);

                foreach (var udrClass in targetScope.GetUdrClassesInNamespace(qualifiedTypeName))
                {
                    if (String.Compare(className, udrClass.AbsoluteName.ToUserVisibleString(), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Properties is enumerated once to count and again to fill, so the arrays
                        // are sized on the assumption that both passes see the same sequence.
                        int count = udrClass.Properties.Count();
                        string[] longnames = new string[count];
                        string[] shortnames = new string[count];
                        string[] datatypes = new string[count];
                        string[] identifiers = new string[count];
                        string[] helpDescriptions = new string[count];
                        NodeOptions[] options = new NodeOptions[count];
                        int index = 0;
                        foreach (var prop in udrClass.Properties)
                        {
                            longnames[index] = prop.LongName;
                            shortnames[index] = prop.ShortName;
                            datatypes[index] = prop.DataType.ToString();
                            identifiers[index] = prop.UdrIdentifier;
                            helpDescriptions[index] = prop.HelpDescription;
                            // FieldAccessPolicy is converted to NodeOptions by its underlying
                            // numeric value.
                            options[index] = (NodeOptions)prop.FieldAccessPolicy;
                            index++;
                        }
                        return new Tuple<string[], string[], string[], string[], string[], NodeOptions[]>(longnames, shortnames, datatypes, identifiers, helpDescriptions, options);
                    }
                }
                // return empty arrays if no match
                string[] empty = { };
                // One shared empty array fills all five string slots, while the NodeOptions slot
                // gets its own empty array.
                return new Tuple<string[], string[], string[], string[], string[], NodeOptions[]>(empty, empty, empty, empty, empty, new NodeOptions[] { });
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }
    }    
}
