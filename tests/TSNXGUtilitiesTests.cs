/*
 * Tests the utilities a COM plug-in uses to read and edit a G project: node libraries, classes and
 * properties, build target subtypes and generated wrapper VIs. xUnit builds a new instance of the
 * class for each test, so every test gets its own composition host, its own random temporary
 * folder and its own copy of the sample project. The static HostManager is pointed at that host
 * before the utilities are created. Tests that ask for classes or properties first open the
 * project in the host, while tests that change the project check the result by reading the saved
 * XML back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.Composition;
using NationalInstruments.Dfir;
using NationalInstruments.Linking;
using NationalInstruments.Shell;
using NationalInstruments.TestStandCOMPlugin.Interfaces;
using NationalInstruments.VI.SourceModel;
using Xunit;

public class TSNXGUtilitiesTests
{
    /// <summary>
    /// Serves as the node library type name in the first test and as a class name in the class and
    /// property tests.
    /// </summary>
    private const string VisaType = "NI::VISA::Visa.udr::Instr";
    private readonly CompositionHost _host = new CompositionHostManager().CreateHost();
    /// <summary>
    /// A random folder name keeps each test's project copy and generated VIs apart from every other
    /// test's files.
    /// </summary>
    private readonly string _directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    private readonly string _projectPath;
    private readonly ITestStandNXGUtilities _utilities;

    /// <summary>
    /// Joins the plug-in to a new host as the example does, on a fresh copy of the sample project.
    /// </summary>
    public TSNXGUtilitiesTests()
    {
        // HostManager is static, so each test must set it here, before the utilities are built, so
        // that they run against this test's host and not the one left by an earlier test.
        TSCOMPluginInitializer.HostManager = _host.GetSharedExportedValue<ICompositionHostManager>();
        _utilities = new TSNXGUtilities();
        _projectPath = Path.Combine(_directory, "project.xml");
        // Relies on sample-project.xml being in the working directory. The copy succeeds because
        // the folder is new and empty.
        File.Copy("sample-project.xml", _projectPath);
    }

    [Fact]
    public void IsValidTellsWhetherAHostServesTheScriptingEngine()
    {
        Assert.True(_utilities.IsValid);

        // A bare CompositionHostManager, unrelated to the test host, makes a newly built instance
        // report false. The next test's constructor sets HostManager back.
        TSCOMPluginInitializer.HostManager = new CompositionHostManager();
        Assert.False(new TSNXGUtilities().IsValid);
    }

    [Fact]
    public void GetNodeLibrariesGivesTenParallelNames()
    {
        _utilities.GetNodeLibraries(out var typeNames, out var displayNames);

        // The two arrays run in parallel: index i of one belongs with index i of the other. The
        // first and the last of the ten pairs are checked here.
        Assert.Equal(10, typeNames.Length);
        Assert.Equal(10, displayNames.Length);
        Assert.Equal(new[] { VisaType, "VISA" }, new[] { typeNames[0], displayNames[0] });
        Assert.Equal(new[] { "NI::Vision::IMAQdx::IMAQdx.udr::IMAQdx", "IMAQ" }, new[] { typeNames[9], displayNames[9] });
    }

    [Fact]
    public void UpdateBuildTargetsToGLLSetsEveryConfigurationOfEveryTarget()
    {
        _utilities.UpdateBuildTargetsToGLL(_projectPath);

        // Reads every Configuration element in the file, whatever its target. The sample project
        // has three.
        var subtypes = XDocument.Load(_projectPath).Descendants("Configuration").Select(configuration => (string)configuration.Attribute("Subtype"));
        Assert.Equal(new[] { "G Library", "G Library", "G Library" }, subtypes);
    }

    [Fact]
    public void AProjectPathWithNoFileIsReportedToTheCaller()
    {
        // A missing project file is reported as InvalidOperationException, not as a file-system
        // exception.
        var exception = Assert.Throws<InvalidOperationException>(() => _utilities.UpdateBuildTargetsToGLL(Path.Combine(_directory, "missing.xml")));

        Assert.Contains("Project File not found", exception.Message);
    }

    [Fact]
    public void GetClassesForNodeLibraryGivesLongNamesThenClassNamesOfTheClassesUnderTheType()
    {
        OpenProjectInHost();

        _utilities.GetClassesForNodeLibrary(VisaType, out var longNames, out var classNames);

        Assert.Equal(new[] { "VISA Instrument", "VISA Serial Instrument" }, longNames);
        Assert.Equal(new[] { VisaType, VisaType + "::Serial" }, classNames);
    }

    [Fact]
    public void GetPropertiesForNodeClassGivesThePropertiesOfTheClassWhateverTheCase()
    {
        OpenProjectInHost();

        // Passes the class name in lower case, so the match must ignore case.
        _utilities.GetPropertiesForNodeClass(VisaType, VisaType.ToLowerInvariant(), out var longNames, out var shortNames, out var dataTypeNames, out var uniqueIDs, out var helpDescriptions, out var options);

        Assert.Equal(new[] { "Timeout Value", "Resource Name" }, longNames);
        Assert.Equal(new[] { "TMO", "RsrcName" }, shortNames);
        Assert.Equal(new[] { "UInt32", "String" }, dataTypeNames);
        Assert.Equal(new[] { "tmo", "rsrc" }, uniqueIDs);
        Assert.Equal(new[] { "Timeout in ms", "Name of the resource" }, helpDescriptions);
        Assert.Equal(new[] { NodeOptions.ReadWrite, NodeOptions.Read }, options);
    }

    [Fact]
    public void GetPropertiesForNodeClassGivesEmptyArraysForAClassNameThatMatchesNothing()
    {
        OpenProjectInHost();

        _utilities.GetPropertiesForNodeClass(VisaType, "NI::VISA::Visa.udr::Missing", out var longNames, out var shortNames, out var dataTypeNames, out var uniqueIDs, out var helpDescriptions, out var options);

        Assert.All(new[] { longNames, shortNames, dataTypeNames, uniqueIDs, helpDescriptions }, Assert.Empty);
        // options is checked apart from the others because its elements are not strings.
        Assert.Empty(options);
    }

    [Fact]
    public void CreateWrapperVIandAddToProjectWiresACallToControlsBoundToTheConnectorPane()
    {
        // The folder ending in .gcomp becomes the first part of the qualified name, so this
        // destination gives Lib::Wrap.gvi.
        _utilities.CreateWrapperVIandAddToProject(_projectPath, "Lib::Add.gvi", Path.Combine(_directory, "Lib.gcomp", "Wrap.gvi"), "This Computer");

        // The expected strings place inputs x and y on the left and output sum on the right, each
        // joined by a wire to the call terminal of the same name.
        Assert.Equal(
            new[]
            {
                "MethodCall Lib::Add.gvi", "Wire x x", "Wire y y", "Wire sum sum",
                "Control x", "Control y", "Indicator sum",
                "ConnectorPane 2", "Terminal Left 0 0 x", "Terminal Left 0 1 y", "Terminal Right 4 0 sum"
            },
            DescribeVI("Lib::Wrap.gvi"));

        // A subfolder inside the component adds a part to the name, giving Lib::Math::Wrap.gvi.
        _utilities.CreateWrapperVIandAddToProject(_projectPath, "Lib::Add.gvi", Path.Combine(_directory, "Lib.gcomp", "Math", "Wrap.gvi"), "This Computer");
        Assert.Equal("MethodCall Lib::Add.gvi", DescribeVI("Lib::Math::Wrap.gvi").First());
    }

    [Fact]
    public void CreateWrapperVIandAddToProjectWithNoDestinationPutsTheVIBesideTheCalledVI()
    {
        // An empty destination puts the wrapper in the called VI's folder, named after it with "
        // Wrapper" added.
        _utilities.CreateWrapperVIandAddToProject(_projectPath, "Lib::Math::Scale.gvi", "", "DevSystem");

        Assert.Equal("MethodCall Lib::Math::Scale.gvi", DescribeVI("Lib::Math::Scale Wrapper.gvi").First());
    }

    /// <summary>
    /// Each row breaks one lookup, in turn the target, the component and the VI, and gives the
    /// message expected for it.
    /// </summary>
    [Theory]
    [InlineData("Lib::Add.gvi", "Lib.gcomp", "Nowhere", "Unable to obtain TargetScope for Component under target - Nowhere")]
    [InlineData("Lib::Add.gvi", "Rt.gcomp", "DevSystem", "Unable to obtain Component - Rt.gcomp under target - DevSystem")]
    [InlineData("Lib::Missing.gvi", "Lib.gcomp", "DevSystem", "Unable to obtain VI - Lib::Missing.gvi under target - DevSystem")]
    public void CreateWrapperVIandAddToProjectReportsWhatItCannotFind(string viQualifiedName, string componentFolder, string targetName, string message)
    {
        var exception = Assert.Throws<InvalidOperationException>(() =>
            _utilities.CreateWrapperVIandAddToProject(_projectPath, viQualifiedName, Path.Combine(_directory, componentFolder, "Wrap.gvi"), targetName));

        // EndsWith allows the message to carry a prefix before the detail.
        Assert.EndsWith(message, exception.Message);
    }

    [Fact]
    public void CreatePropertyNodeWrapperVIandAddToProjectBindsTheReferenceAndInputsLeftAndOutputsRight()
    {
        // The reference terminal is added before the named items, which keep their order. TMO is
        // an input and RsrcName an output.
        var result = _utilities.CreatePropertyNodeWrapperVIandAddToProject(_projectPath, Path.Combine(_directory, "Lib.gcomp", "Prop.gvi"), "This Computer",
            "NI::VISA::Visa.udr", VisaType, new[] { "TMO", "RsrcName" }, new[] { NodeDirection.Input, NodeDirection.Output });

        // On success the method returns an empty string.
        Assert.Equal("", result);
        Assert.Equal(
            new[]
            {
                "PropertyNode " + VisaType, "Item TMO Input", "Item RsrcName Output",
                "Wire reference reference", "Wire TMO TMO", "Wire RsrcName RsrcName",
                "Control reference", "Control TMO", "Indicator RsrcName",
                "ConnectorPane 2", "Terminal Left 0 0 reference", "Terminal Left 0 1 TMO", "Terminal Right 4 0 RsrcName"
            },
            DescribeVI("Lib::Prop.gvi"));
    }

    [Fact]
    public async Task ConnectToConnectorPaneLogsAndFailsForAControlThatIsNotOnTheFrontPanel()
    {
        OpenProjectInHost();
        var project = _host.GetSharedExportedValue<IDocumentManager>().ActiveProject;
        var vi = (VirtualInstrument)(await project.ActiveTarget.ResolveAsync(new QualifiedName("Lib", "Add.gvi"))).Single().ReferenceDefinition;
        // Console.Error is redirected so the test can capture what the method logs. The finally
        // block restores it even when the assertion fails.
        var error = Console.Error;
        var log = new StringWriter();
        Console.SetError(log);
        try
        {
            // The cast is needed because ConnectToConnectorPaneAsync is called on the concrete
            // class, not on ITestStandNXGUtilities.
            Assert.False(await ((TSNXGUtilities)_utilities).ConnectToConnectorPaneAsync(vi, "missing", 0, Direction.Input, ParameterCallUsage.Optional));
        }
        finally
        {
            Console.SetError(error);
        }

        Assert.Contains("Control not found: missing", log.ToString());
    }

    /// <summary>
    /// The host has the project open when the client asks for classes and properties.
    /// </summary>
    private void OpenProjectInHost() => _host.GetSharedExportedValue<IDocumentManager>().OpenProjectAsync(false, null, _projectPath).Wait();

    /// <summary>
    /// Each element of the VI in the project file, in file order: its name, then its attribute values.
    /// </summary>
    private IEnumerable<string> DescribeVI(string name) =>
        XDocument.Load(_projectPath).Descendants("VI").Single(vi => (string)vi.Attribute("Name") == name).Descendants()
            .Select(element => string.Join(" ", new[] { element.Name.LocalName }.Concat(element.Attributes().Select(attribute => attribute.Value))));
}
