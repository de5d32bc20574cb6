// The start: does the host's part and the COM client's part, one ITestStandNXGUtilities call a
// command. Prints what the call returns, tab-separated, one entry a line; on an error, the message.
using System;
using System.Linq;
using NationalInstruments.Composition;
using NationalInstruments.Shell;
using NationalInstruments.TestStandCOMPlugin.Interfaces;

internal static class Program
{
    /// <summary>
    /// Returns exit code 0 when the command completes and 1 when any exception escapes it. A
    /// missing argument makes indexing args throw, and that is handled the same way.
    /// </summary>
    private static int Main(string[] args)
    {
        // CreateHost adds the host to this manager's list, and the host's container exports that
        // same manager. So the manager read on the next line is the one holding this host.
        var host = new CompositionHostManager().CreateHost();
        // As the first statement of TSCOMPluginInitializer.InitializeShellWindow does.
        TSCOMPluginInitializer.HostManager = host.GetSharedExportedValue<ICompositionHostManager>();
        // As COM activation does.
        ITestStandNXGUtilities utilities = new TSNXGUtilities();
        try
        {
            // With no arguments FirstOrDefault gives null, which matches no case, so the usage
            // message is printed and the exit code is 1.
            switch (args.FirstOrDefault())
            {
                case "valid":
                    Console.WriteLine(utilities.IsValid);
                    break;
                case "libraries":
                    utilities.GetNodeLibraries(out var typeNames, out var displayNames);
                    Print(typeNames, displayNames);
                    break;
                case "update-gll":
                    utilities.UpdateBuildTargetsToGLL(args[1]);
                    break;
                case "classes":
                    // The host has the project open when the client asks.
                    host.GetSharedExportedValue<IDocumentManager>().OpenProjectAsync(false, null, args[1]).Wait();
                    utilities.GetClassesForNodeLibrary(args[2], out var longNames, out var classNames);
                    Print(longNames, classNames);
                    break;
                case "properties":
                    host.GetSharedExportedValue<IDocumentManager>().OpenProjectAsync(false, null, args[1]).Wait();
                    utilities.GetPropertiesForNodeClass(args[2], args[3], out var propertyLongNames, out var shortNames, out var dataTypeNames, out var uniqueIDs, out var helpDescriptions, out var options);
                    // The options are turned into strings so that all six arrays can be passed as
                    // Print's string columns.
                    Print(propertyLongNames, shortNames, dataTypeNames, uniqueIDs, helpDescriptions, options.Select(option => option.ToString()).ToArray());
                    break;
                case "wrap-vi":
                    utilities.CreateWrapperVIandAddToProject(args[1], args[2], args[3], args[4]);
                    break;
                case "wrap-property":
                    // Each argument from the seventh on is split at '=': "A=B" gives property path
                    // A and direction name B. An argument without '=' has no second part and
                    // throws when indexed, and Enum.Parse throws on a name NodeDirection lacks.
                    var properties = args.Skip(6).Select(property => property.Split('=')).ToArray();
                    Console.WriteLine(utilities.CreatePropertyNodeWrapperVIandAddToProject(args[1], args[2], args[3], args[4], args[5],
                        properties.Select(property => property[0]).ToArray(),
                        properties.Select(property => (NodeDirection)Enum.Parse(typeof(NodeDirection), property[1])).ToArray()));
                    break;
                default:
                    throw new ArgumentException("Commands: valid, libraries, update-gll, classes, properties, wrap-vi, wrap-property (see README.md)");
            }

            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// The columns are parallel arrays, and the first one's length sets the row count: columns
    /// {"a","b"} and {"x","y"} print "a\tx" and "b\ty". An empty first column prints nothing, and a
    /// later column shorter than the first throws, which Main reports as an error.
    /// </summary>
    private static void Print(params string[][] columns)
    {
        for (var row = 0; row < columns[0].Length; row++)
        {
            Console.WriteLine(string.Join("\t", columns.Select(column => column[row])));
        }
    }
}
