using NationalInstruments.Compiler.Services;
using NationalInstruments.Core;
using NationalInstruments.Linking;
using NationalInstruments.Restricted;
using NationalInstruments.Shell;
using NationalInstruments.VI.SourceModel;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace NationalInstruments.TestStandCOMPlugin.Interfaces
{
    public sealed partial class TSNXGUtilities
    {
        /// <summary>
        /// Creates a VI that calls the VI of the given qualified name on the target, with a control
        /// for each input and an indicator for each output of the call, bound to its connector
        /// pane. With an empty destVIPath the new VI goes into the called VI's namespace and is
        /// named after it: "Lib::Add.gvi" gets "Lib::Add Wrapper.gvi".
        /// </summary>
        private async Task DropVIandCreateControlsAsync(string viQualifiedName, string destVIPath, string targetName)
        {
            try
            {
                await ActivityHelpers.ContinueOnUI(TSCOMPluginInitializer.LastHost, "DropVIandCreateControlsAsync");

                var documentManager = TSCOMPluginInitializer.LastHost.GetSharedExportedValue<IDocumentManager>();
                var targetScope = (ITargetScopeService)documentManager.ActiveProject.ChildScopes.FirstOrDefault(scope => scope.Name == new QualifiedName(targetName));
                if (targetScope == null)
                {
                    throw new NullReferenceException($"Unable to obtain TargetScope for Component under target - {targetName}");
                }

                var calledVINameParts = viQualifiedName.Split(new string[] { "::" }, StringSplitOptions.None);
                var calledVI = (await targetScope.ResolveAsync(new QualifiedName(calledVINameParts))).Select(envoy => envoy.ReferenceDefinition).OfType<VirtualInstrument>().FirstOrDefault();
                if (calledVI == null)
                {
                    throw new NullReferenceException($"Unable to obtain VI - {viQualifiedName} under target - {targetName}");
                }

                string viName;
                if (destVIPath.IsEmpty())
                {
                    viName = string.Join("::", calledVINameParts.Take(calledVINameParts.Length - 1)) + "::" + Path.GetFileNameWithoutExtension(calledVINameParts.Last()) + " Wrapper.gvi";
                }
                else
                {
                    viName = (await GetEnvoy(documentManager, destVIPath, targetName)).Name.ToUserVisibleString() + "::" + Path.GetFileName(destVIPath);
                }

                using (var viFile = await CreateVIAsync(documentManager, viName))
                {
                    var vi = (VirtualInstrument)viFile.Envoy.ReferenceDefinition;
                    var methodCall = await DropVIAsync(calledVI, vi);
                    await CreateControlsAndIndicatorsAsync(methodCall.Terminals);
                    await ConnectControlsAndIndicatorsToConnectorPaneAsync(vi);
                }

                await ActivityHelpers.ContinueOnBackground(TSCOMPluginInitializer.LastHost, ActivityHelpers.CurrentThreadPriority, "DropVIandCreateControlsAsync");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Creates the VI of destVIPath with a property node of the class for the given property
        /// paths, and a control or indicator for each of its terminals, the class reference among
        /// them, bound to its connector pane.
        /// </summary>
        private async Task DropUDRandCreatePropertyNodeAsync(string destVIPath, string targetName, string udrNamespace, string udrClassName, string[] propertyPaths, NodeDirection[] directions)
        {
            try
            {
                await ActivityHelpers.ContinueOnUI(TSCOMPluginInitializer.LastHost, "DropUDRandCreatePropertyNodeAsync");

                var documentManager = TSCOMPluginInitializer.LastHost.GetSharedExportedValue<IDocumentManager>();
                var viNamespace = await GetEnvoy(documentManager, destVIPath, targetName);

                using (var viFile = await CreateVIAsync(documentManager, viNamespace.Name.ToUserVisibleString() + "::" + Path.GetFileName(destVIPath)))
                {
                    var vi = (VirtualInstrument)viFile.Envoy.ReferenceDefinition;
                    var propertyNode = await CreatePropertyNodeAsync(vi, udrNamespace, udrClassName, propertyPaths, directions);
                    await CreateControlsAndIndicatorsAsync(propertyNode.Terminals);
                    await ConnectControlsAndIndicatorsToConnectorPaneAsync(vi);
                }

                await ActivityHelpers.ContinueOnBackground(TSCOMPluginInitializer.LastHost, ActivityHelpers.CurrentThreadPriority, "DropUDRandCreatePropertyNodeAsync");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }
    }
}
