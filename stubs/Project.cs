// Stand-in for the host application's SDK: names, projects, targets, envoys and components. It
// reads the project file (XML) into an in-memory model, changes the file's elements as the model
// changes, and writes the file back at each committed transaction. Not the host's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.ComponentEditor.SourceModel;
using NationalInstruments.Compiler.Services;
using NationalInstruments.Linking;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Design;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.Linking
{
    public sealed class QualifiedName
    {
        private readonly string[] _parts;

        public QualifiedName(params string[] parts)
        {
            _parts = parts;
        }

        public bool IsSingle => _parts.Length == 1;

        internal QualifiedName Parent => new QualifiedName(_parts.Take(_parts.Length - 1).ToArray());

        public static bool operator ==(QualifiedName left, QualifiedName right) => Equals(left, right);

        public static bool operator !=(QualifiedName left, QualifiedName right) => !Equals(left, right);

        public string ToUserVisibleString() => string.Join("::", _parts);

        public override string ToString() => ToUserVisibleString();

        /// <summary>
        /// Equal to a name with the same parts, and to a string that is its own text.
        /// </summary>
        public override bool Equals(object obj) =>
            obj is QualifiedName other ? _parts.SequenceEqual(other._parts) : obj is string text && text == ToUserVisibleString();

        public override int GetHashCode() => ToUserVisibleString().GetHashCode();

        internal static QualifiedName Parse(string text) => new QualifiedName(text.Split(new[] { "::" }, StringSplitOptions.None));

        /// <summary>
        /// True when this name is the given name or lies under it.
        /// </summary>
        internal bool IsWithin(QualifiedName other) => _parts.Take(other._parts.Length).SequenceEqual(other._parts);
    }
}

namespace NationalInstruments.Restricted
{
    public static class StringExtensions
    {
        public static bool IsEmpty(this string value) => value.Length == 0;
    }
}

namespace NationalInstruments.SourceModel
{
    public enum TransactionPurpose
    {
        UserChange,
        EngineeringChange
    }

    /// <summary>
    /// A part of a project; its changes go through its project's transaction manager.
    /// </summary>
    public abstract class Element
    {
        public virtual TransactionManager TransactionManager => Owner.TransactionManager;

        internal Element Owner { get; set; }
    }

    public sealed class ElementCreateInfo
    {
        public static ElementCreateInfo ForNew { get; } = new ElementCreateInfo();
    }

    public sealed class TransactionManager
    {
        private readonly Project _project;

        internal TransactionManager(Project project)
        {
            _project = project;
        }

        public Transaction BeginTransaction(string name, TransactionPurpose purpose) => new Transaction(_project);
    }

    /// <summary>
    /// The project file: its first target is the active target.
    /// </summary>
    public sealed class Project : Element
    {
        private readonly string _path;
        private readonly XDocument _document;
        private readonly List<TargetScope> _targets;

        private Project(string path)
        {
            _path = path;
            _document = XDocument.Load(path);
            TransactionManager = new TransactionManager(this);
            _targets = _document.Root.Elements("Target").Select(target => new TargetScope(this, target)).ToList();
        }

        public override TransactionManager TransactionManager { get; }

        public IEnumerable<ITargetScopeService> ChildScopes => _targets;

        public ITargetScopeService ActiveTarget => _targets.First();

        /// <summary>
        /// The name's last part is the VI's file name and the rest its namespace; the VI goes into
        /// the first component, in target order, that holds that namespace.
        /// </summary>
        public ILockedSourceFile AddNewVI(QualifiedName name)
        {
            var viName = QualifiedName.Parse(name.ToUserVisibleString());
            var component = _targets.SelectMany(target => target.Components)
                .FirstOrDefault(definition => definition.GetDescendantComponentNamespaces().Any(componentNamespace => componentNamespace.Name == viName.Parent));
            if (component == null)
            {
                throw new InvalidOperationException($"No namespace {viName.Parent} in the project");
            }

            return new LockedSourceFile(component.AddVI(viName).Envoy);
        }

        internal static Project Load(string path) => new Project(path);

        internal void Save() => _document.Save(_path);
    }
}

namespace NationalInstruments.SourceModel.Design
{
    /// <summary>
    /// Commit writes the project file. Nothing is undone: what a transaction left uncommitted has
    /// changed stays in memory and is written at the next commit.
    /// </summary>
    public sealed class Transaction : IDisposable
    {
        private readonly Project _project;

        internal Transaction(Project project)
        {
            _project = project;
        }

        public void Commit() => _project.Save();

        public void Dispose()
        {
        }
    }
}

namespace NationalInstruments.Compiler.Services
{
    public interface ITargetScopeService
    {
        QualifiedName Name { get; }

        Task<IEnumerable<Envoy>> ResolveAsync(QualifiedName name);

        IEnumerable<UdrClass> GetUdrClassesInNamespace(QualifiedName namespaceName);
    }

    /// <summary>
    /// A target: the components of its default build spec and its UDR classes. Names resolve to
    /// the envoys of its namespaces, VIs, components and UDR classes.
    /// </summary>
    internal sealed class TargetScope : ITargetScopeService
    {
        private readonly List<Envoy> _envoys = new List<Envoy>();

        internal TargetScope(Project project, XElement xml)
        {
            Name = new QualifiedName((string)xml.Attribute("Name"));
            BuildSpec = new Envoy(new QualifiedName("Default Build Spec"), this, null);
            foreach (var component in xml.Elements("Component"))
            {
                BuildSpec.Add(new ComponentDefinition(project, this, component).Envoy);
            }

            foreach (var udrClass in xml.Elements("UdrClass").Select(element => new UdrClass(element)))
            {
                AddEnvoy(udrClass.AbsoluteName, udrClass);
            }
        }

        public QualifiedName Name { get; }

        internal Envoy BuildSpec { get; }

        internal IEnumerable<ComponentDefinition> Components => BuildSpec.Envoys.Select(envoy => (ComponentDefinition)envoy.ReferenceDefinition);

        public Task<IEnumerable<Envoy>> ResolveAsync(QualifiedName name) =>
            Task.FromResult<IEnumerable<Envoy>>(_envoys.Where(envoy => envoy.Name == name).ToList());

        public IEnumerable<UdrClass> GetUdrClassesInNamespace(QualifiedName namespaceName) =>
            _envoys.Select(envoy => envoy.ReferenceDefinition).OfType<UdrClass>().Where(udrClass => udrClass.AbsoluteName.IsWithin(namespaceName));

        internal Envoy AddEnvoy(QualifiedName name, Element definition)
        {
            var envoy = new Envoy(name, this, definition);
            _envoys.Add(envoy);
            return envoy;
        }
    }
}

namespace NationalInstruments.SourceModel.Envoys
{
    public interface ILockedSourceFile : IDisposable
    {
        Envoy Envoy { get; }
    }

    /// <summary>
    /// Stands for what a name refers to in a target; envoys are named relative to their target.
    /// </summary>
    public sealed class Envoy
    {
        private readonly List<Envoy> _envoys = new List<Envoy>();

        internal Envoy(QualifiedName name, ITargetScopeService targetScope, Element referenceDefinition)
        {
            Name = name;
            TargetScope = targetScope;
            ReferenceDefinition = referenceDefinition;
        }

        public QualifiedName Name { get; }

        public ITargetScopeService TargetScope { get; }

        public Element ReferenceDefinition { get; }

        /// <summary>
        /// The envoys under this one: a build spec's components.
        /// </summary>
        public IEnumerable<Envoy> Envoys => _envoys;

        /// <summary>
        /// Components and VIs are files of the project.
        /// </summary>
        public bool IsSourceFileReference() => ReferenceDefinition is ComponentDefinition || ReferenceDefinition is VirtualInstrument;

        /// <summary>
        /// The whole project is in memory, so loading hands out the file as it is.
        /// </summary>
        public Task<ILockedSourceFile> LoadAsync() => Task.FromResult<ILockedSourceFile>(new LockedSourceFile(this));

        public Envoy GetMethodCallTarget() => this;

        public QualifiedName MakeRelativeDependencyName() => Name;

        internal void Add(Envoy envoy) => _envoys.Add(envoy);
    }

    internal sealed class LockedSourceFile : ILockedSourceFile
    {
        internal LockedSourceFile(Envoy envoy)
        {
            Envoy = envoy;
        }

        public Envoy Envoy { get; }

        public void Dispose()
        {
        }
    }

    public static class DefaultComponentHelpers
    {
        public static Envoy GetDefaultBuildSpecEnvoy(ITargetScopeService targetScope) => ((TargetScope)targetScope).BuildSpec;

        /// <summary>
        /// The build spec's envoy, whose TargetScope is the target it builds.
        /// </summary>
        public static Envoy GetDefaultBuildSpecScope(ITargetScopeService targetScope) => GetDefaultBuildSpecEnvoy(targetScope);
    }
}

namespace NationalInstruments.ComponentEditor.SourceModel
{
    /// <summary>
    /// A component file: its configurations, its namespaces (the root one is named after the file
    /// and always exists) and its VIs.
    /// </summary>
    public sealed class ComponentDefinition : Element
    {
        private readonly XElement _xml;
        private readonly TargetScope _targetScope;
        private readonly List<Envoy> _namespaces = new List<Envoy>();

        internal ComponentDefinition(Project project, TargetScope targetScope, XElement xml)
        {
            Owner = project;
            _xml = xml;
            _targetScope = targetScope;
            var fileName = (string)xml.Attribute("Name");
            Envoy = targetScope.AddEnvoy(new QualifiedName(fileName), this);
            Configurations = xml.Elements("Configuration").Select(configuration => new ComponentConfiguration(this, configuration)).ToList();
            RootNamespace = targetScope.AddEnvoy(new QualifiedName(Path.GetFileNameWithoutExtension(fileName)), null);
            _namespaces.Add(RootNamespace);
            _namespaces.AddRange(xml.Elements("Namespace").Select(element => targetScope.AddEnvoy(QualifiedName.Parse((string)element.Attribute("Name")), null)));
            foreach (var vi in xml.Elements("VI"))
            {
                new VirtualInstrument(this, targetScope, vi);
            }
        }

        public IEnumerable<ComponentConfiguration> Configurations { get; }

        public Envoy RootNamespace { get; }

        internal Envoy Envoy { get; }

        public IEnumerable<Envoy> GetDescendantComponentNamespaces() => _namespaces;

        internal VirtualInstrument AddVI(QualifiedName name)
        {
            var xml = new XElement("VI", new XAttribute("Name", name.ToUserVisibleString()));
            _xml.Add(xml);
            return new VirtualInstrument(this, _targetScope, xml);
        }
    }

    public sealed class ComponentConfiguration : Element
    {
        private readonly XElement _xml;

        internal ComponentConfiguration(ComponentDefinition component, XElement xml)
        {
            Owner = component;
            _xml = xml;
            ComponentSubtype = new ComponentSubtype((string)xml.Attribute("Subtype"));
        }

        public ComponentSubtype ComponentSubtype { get; private set; }

        public void SetComponentSubtype(ComponentSubtype subtype)
        {
            ComponentSubtype = subtype;
            _xml.SetAttributeValue("Subtype", subtype.XmlName);
        }
    }

    public class ComponentSubtype
    {
        internal ComponentSubtype(string xmlName)
        {
            XmlName = xmlName;
        }

        public string XmlName { get; }
    }

    public sealed class GLibraryComponentSubtype : ComponentSubtype
    {
        public GLibraryComponentSubtype()
            : base("G Library")
        {
        }
    }
}
