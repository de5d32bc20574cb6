using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.TestStandCOMPlugin.Interfaces
{
    /// <summary>
    /// Used to expose TestStandNXGUtilities class to TestStand client
    /// </summary>
    [Guid(TSNXGUtilities.InterfaceId)]
    [ComVisible(true)]
    public interface ITestStandNXGUtilities
    {
        /// <summary>
        /// This is TestStandNXGUtilities interface.
        /// Used to know if the Service is available. 
        /// If the Service is available object can be used as it will return true else false. 
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// This will set handle of main application window
        /// </summary>
        /// <param name="appMainWindow">Window handle of main application window</param>
        void SetAppMainWindowHandle(ulong appMainWindow);

        /// <summary>
        /// Used to Update Project having build target as TestStandNXGPlugin
        /// </summary>
        /// <param name="projectPath">.lvlib file path</param>
        void UpdateBuildTargetsToGLL(string projectPath);

        /// <summary>
        /// Create a VI that calls the given target VI
        /// </summary>
        /// <param name="projectPath">Path of the current project</param>
        /// <param name="viQualifiedName">Qualified name of VI to call</param>
        /// <param name="destVIPath">Path of VI to be created. Pass Empty string as the value to create VI at the same location as called VIs path</param>
        /// <param name="targetName">Target Name where the VI is to added</param>
        void CreateWrapperVIandAddToProject(string projectPath, string viQualifiedName, string destVIPath, string targetName);

        /// <summary>
        /// Creates Wrapper VI of PropertyNode for NX5 Build targets
        /// </summary>
        /// <param name="projectPath">Path of the current project</param>
        /// <param name="destVIPath">Path of VI to be created. Pass Empty string as the value to create VI at the same location as called VIs path</param>
        /// <param name="targetName">Target Name where the VI is to added</param>
        /// <param name="udrNamespace">Class Namespace</param>
        /// <param name="udrClassName">Class name</param>
        /// <param name="propertyPaths">Property path</param>
        /// <param name="directions">Direction type of node</param>
        string CreatePropertyNodeWrapperVIandAddToProject(string projectPath, string destVIPath, string targetName, string udrNamespace, string udrClassName, string[] propertyPaths, NodeDirection[] directions);

        /// <summary>
        /// Gets the available node libraries
        /// </summary>
        /// <param name="typeNames">Actual Type names of libraries</param>
        /// <param name="displayNames">Display Names of Options</param>
        void GetNodeLibraries(out string[] typeNames, out string[] displayNames);

        /// <summary>
        /// Gets Classes of library as per the selected option
        /// </summary>
        /// <param name="typeName">Actual Type name of library</param>
        /// <param name="longNames">Long Name as it is displayed in Node Library</param>
        /// <param name="classNames">Class Name</param>
        void GetClassesForNodeLibrary(string typeName, out string[] longNames, out string[] classNames);

        /// <summary>
        /// Gets Library's property details as per the selected class and library options
        /// </summary>
        /// <param name="typeName">Actual Type name of library</param>
        /// <param name="className">Class Name Retrieved from GetClassesForNodeLibrary call</param>
        /// <param name="longNames">Long Name as it is displayed in Node Library</param>
        /// <param name="shortNames">Short Name/ Actual Property Path</param>
        /// <param name="dataTypeNames">Data Type Name</param>
        /// <param name="uniqueIDs">Unique ID generated for Property</param>
        /// <param name="helpDescriptions">Property Description</param>
        /// <param name="options">Property's valid Options to be used</param>
        void GetPropertiesForNodeClass(string typeName, string className, out string[] longNames, out string[] shortNames, out string[] dataTypeNames, out string[] uniqueIDs, out string[] helpDescriptions, out NodeOptions[] options);
    }

    /// <summary>
    /// Exposed to COM with a fixed GUID, so client type libraries depend on it; changing the GUID
    /// or the short backing type breaks clients already registered against it.
    /// </summary>
    [Guid(TSNXGUtilities.NodeDirectionInterfaceId)]
    [ComVisible(true)]
    public enum NodeDirection : short
    {
        /// <summary>
        /// Values are what the COM client passes in the directions array; renumbering them changes
        /// the meaning of existing client calls.
        /// </summary>
        Input = 0,
        Output = 1
    }

    /// <summary>
    /// Values are bit flags. Combined members must equal the OR of their parts, so keep any new
    /// flag a distinct power of two.
    /// </summary>
    [Guid(TSNXGUtilities.NodeOptionsInterfaceId)]
    [ComVisible(true)]
    public enum NodeOptions : short
    {
        /// <summary>
        /// Read, Write and Reset each own one bit, so a client can test a single capability with a
        /// bitwise AND against any member.
        /// </summary>
        Read = 0x01,
        Write = 0x02,
        /// <summary>
        /// ReadWrite is Read | Write (0x01 | 0x02 = 0x03), so a property reported as ReadWrite also
        /// matches a Read or Write test.
        /// </summary>
        ReadWrite = 0x03,
        Reset = 0x04,
        /// <summary>
        /// ReadWriteReset is Read | Write | Reset (0x01 | 0x02 | 0x04 = 0x07), all three defined
        /// bits set.
        /// </summary>
        ReadWriteReset = 0x07
    }
}
