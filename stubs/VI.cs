// Stand-in for the host application's SDK: VIs, their nodes, terminals, panels and connector panes,
// and UDR classes. A VI's controls, indicators, nodes, wires and connector-pane terminals are
// written into its element of the project file as they are made. Not the host's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.AutoLayout;
using NationalInstruments.CommonModel;
using NationalInstruments.Compiler.Services;
using NationalInstruments.Compiler.SourceModel.DfirNodes.VICompiler;
using NationalInstruments.ComponentEditor.SourceModel;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.Linking;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.VI.Design;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.Dfir
{
    public enum Direction
    {
        Input = 0,
        Output = 1
    }
}

namespace NationalInstruments.AutoLayout
{
    public enum GrowNodeResizeDirection
    {
        Up
    }
}

namespace NationalInstruments.CommonModel
{
    public struct SMPoint : IEquatable<SMPoint>
    {
        public SMPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }

        public static bool operator ==(SMPoint left, SMPoint right) => left.Equals(right);

        public static bool operator !=(SMPoint left, SMPoint right) => !left.Equals(right);

        public bool Equals(SMPoint other) => X == other.X && Y == other.Y;

        public override bool Equals(object obj) => obj is SMPoint other && Equals(other);

        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode();
    }
}

namespace NationalInstruments.DataTypes
{
    /// <summary>
    /// A data type, known by its name.
    /// </summary>
    public sealed class NIType
    {
        private readonly string _name;

        internal NIType(string name)
        {
            _name = name;
        }

        public override string ToString() => _name;
    }
}

namespace NationalInstruments.PanelCommon.SourceModel
{
    public enum Directionality
    {
        Control,
        Indicator
    }

    /// <summary>
    /// Makes the controls for its terminals; every node does.
    /// </summary>
    public interface ICreateControls
    {
    }

    public sealed class LabelModel
    {
        internal LabelModel(DataItem labelOwner)
        {
            LabelOwner = labelOwner;
        }

        public DataItem LabelOwner { get; }

        public string Text => LabelOwner.Name;
    }
}

namespace NationalInstruments.VI.SourceModel
{
    public enum TerminalSide
    {
        Left,
        Right
    }

    /// <summary>
    /// Small only: the connector pane's rows are one unit apart.
    /// </summary>
    public enum TerminalSize
    {
        Small
    }

    public enum ParameterCallUsage
    {
        Optional
    }

    public sealed class VirtualInstrument : Element
    {
        private readonly List<DataItem> _dataItems = new List<DataItem>();

        internal VirtualInstrument(ComponentDefinition component, TargetScope targetScope, XElement xml)
        {
            Owner = component;
            Xml = xml;
            Envoy = targetScope.AddEnvoy(QualifiedName.Parse((string)xml.Attribute("Name")), this);
            BlockDiagram = new BlockDiagram(this);
            foreach (var item in xml.Elements().Where(element => element.Name == "Control" || element.Name == "Indicator"))
            {
                AddDataItem(item);
            }

            ConnectorPane = new ConnectorPane(this);
        }

        public Envoy Envoy { get; }

        public BlockDiagram BlockDiagram { get; }

        public FrontPanel FrontPanel { get; } = new FrontPanel();

        public ConnectorPane ConnectorPane { get; }

        internal XElement Xml { get; }

        internal IEnumerable<DataItem> DataItems => _dataItems;

        public IEnumerable<DataItem> MatchingDataItems(string name) => _dataItems.Where(item => item.Name == name);

        /// <summary>
        /// A control or indicator: its data item, and the item and its label on the front panel.
        /// </summary>
        internal DataItem AddDataItem(XElement xml)
        {
            var item = new DataItem(xml);
            _dataItems.Add(item);
            FrontPanel.Children.Add(item);
            FrontPanel.Children.Add(new LabelModel(item));
            return item;
        }
    }

    public sealed class FrontPanel
    {
        public IList<object> Children { get; } = new List<object>();
    }

    public sealed class DataItem
    {
        private readonly Directionality _directionality;

        internal DataItem(XElement xml)
        {
            Name = (string)xml.Attribute("Name");
            _directionality = xml.Name == "Control" ? Directionality.Control : Directionality.Indicator;
        }

        public string Name { get; }

        public ParameterCallUsage CallUsage { get; set; }

        public Direction CallDirection { get; set; }

        public Direction PreferredDirection => _directionality == Directionality.Control ? Direction.Input : Direction.Output;

        public bool AdaptToDiagramType { get; set; }

        public Directionality GetDirection() => _directionality;
    }

    public sealed class BlockDiagram : Element
    {
        internal BlockDiagram(VirtualInstrument vi)
        {
            Owner = vi;
        }

        internal VirtualInstrument VI => (VirtualInstrument)Owner;

        public void AddNode(Node node)
        {
            node.Owner = this;
            VI.Xml.Add(node.Xml);
            node.OnAdded();
        }

        /// <summary>
        /// Records the wire under the node that it joins, naming the node's terminal and the
        /// control or indicator at its other end.
        /// </summary>
        public void WireWithin(WireableTerminal first, WireableTerminal second)
        {
            var accessor = second.Connectable as DataAccessor ?? (DataAccessor)first.Connectable;
            var nodeTerminal = accessor == second.Connectable ? first : second;
            nodeTerminal.Connectable.Xml.Add(new XElement("Wire", new XAttribute("Terminal", nodeTerminal.Name), new XAttribute("DataItem", accessor.DataItem.Name)));
        }
    }

    public abstract class Node : Element, ICreateControls
    {
        protected Node(XElement xml)
        {
            Xml = xml;
        }

        public IEnumerable<WireableTerminal> Terminals => OwnTerminals;

        internal XElement Xml { get; }

        internal BlockDiagram Diagram => (BlockDiagram)Owner;

        protected List<WireableTerminal> OwnTerminals { get; } = new List<WireableTerminal>();

        internal virtual void OnAdded()
        {
        }
    }

    public class WireableTerminal : Element
    {
        private Direction _direction;

        internal WireableTerminal(Node node, string name, Direction direction)
        {
            Owner = node;
            Name = name;
            _direction = direction;
        }

        public Node Connectable => (Node)Owner;

        public virtual Direction Direction
        {
            get => _direction;
            set => _direction = value;
        }

        public BlockDiagram Diagram => Connectable.Diagram;

        internal string Name { get; set; }

        /// <summary>
        /// The script of a control or indicator named after this terminal.
        /// </summary>
        public Task<ControlMergeScript> CreateControlMergeScriptAsync(ICreateControls createControls, Directionality directionality) =>
            Task.FromResult(new ControlMergeScript(Name, directionality));
    }

    /// <summary>
    /// Terminals sit on the edge of their side, the n-th of a side at row n; only the height grows.
    /// </summary>
    public sealed class ConnectorPane
    {
        private readonly VirtualInstrument _vi;
        private readonly List<ConnectorPaneTerminal> _terminals;
        private XElement _xml;

        internal ConnectorPane(VirtualInstrument vi)
        {
            _vi = vi;
            _xml = vi.Xml.Element("ConnectorPane");
            _terminals = _xml?.Elements("Terminal").Select(terminal => new ConnectorPaneTerminal(vi, terminal)).ToList() ?? new List<ConnectorPaneTerminal>();
        }

        public IEnumerable<ConnectorPaneTerminal> Terminals => _terminals;

        public double Width { get; } = 4;

        public void AddTerminal(TerminalSide side)
        {
            if (_xml == null)
            {
                _xml = new XElement("ConnectorPane", new XAttribute("Height", 0));
                _vi.Xml.Add(_xml);
            }

            var row = _terminals.Count(terminal => terminal.Side == side);
            var xml = new XElement("Terminal", new XAttribute("Side", side), new XAttribute("X", side == TerminalSide.Left ? 0 : Width), new XAttribute("Y", row));
            _xml.Add(xml);
            _terminals.Add(new ConnectorPaneTerminal(_vi, xml));
        }

        public void GrowIfNecessary()
        {
            var rows = Math.Max(_terminals.Count(terminal => terminal.Side == TerminalSide.Left), _terminals.Count(terminal => terminal.Side == TerminalSide.Right));
            if (_xml != null && rows > (int)_xml.Attribute("Height"))
            {
                _xml.SetAttributeValue("Height", rows);
            }
        }
    }

    public sealed class ConnectorPaneTerminal
    {
        private readonly XElement _xml;
        private DataItem _parameter;

        internal ConnectorPaneTerminal(VirtualInstrument vi, XElement xml)
        {
            _xml = xml;
            Side = (TerminalSide)Enum.Parse(typeof(TerminalSide), (string)xml.Attribute("Side"));
            Hotspot = new SMPoint((double)xml.Attribute("X"), (double)xml.Attribute("Y"));
            _parameter = vi.MatchingDataItems((string)xml.Attribute("Parameter")).FirstOrDefault();
        }

        public TerminalSide Side { get; }

        public SMPoint Hotspot { get; }

        public DataItem Parameter
        {
            get => _parameter;
            set
            {
                _parameter = value;
                _xml.SetAttributeValue("Parameter", value?.Name);
            }
        }
    }

    public static class TerminalHotspots
    {
        public static SMPoint CreateInputTerminalHotspot(TerminalSize size, uint position) => new SMPoint(0, position);

        public static SMPoint CreateOutputTerminalHotspot(TerminalSize size, double width, uint position) => new SMPoint(width, position);
    }
}

namespace NationalInstruments.VI.Design
{
    /// <summary>
    /// What a control made for a terminal is to be: its name and whether it is a control or an
    /// indicator.
    /// </summary>
    public sealed class ControlMergeScript
    {
        internal ControlMergeScript(string name, Directionality directionality)
        {
            Name = name;
            Directionality = directionality;
        }

        internal string Name { get; }

        internal Directionality Directionality { get; }
    }

    /// <summary>
    /// The diagram terminal of a control or indicator.
    /// </summary>
    public sealed class DataAccessor : Node
    {
        private DataAccessor(BlockDiagram diagram, DataItem dataItem, Direction direction)
            : base(null)
        {
            Owner = diagram;
            DataItem = dataItem;
            Terminal = new WireableTerminal(this, dataItem.Name, direction);
            OwnTerminals.Add(Terminal);
        }

        public DataItem DataItem { get; }

        public WireableTerminal Terminal { get; }

        /// <summary>
        /// Puts the control or indicator of the merge script on the front panel of the terminal's
        /// VI; its diagram terminal faces the other way from the given terminal.
        /// </summary>
        public static DataAccessor CreateFromTerminal(WireableTerminal terminal, bool isInput, ICreateControls createControls, ControlMergeScript mergeScript)
        {
            var vi = terminal.Diagram.VI;
            var xml = new XElement(mergeScript.Directionality.ToString(), new XAttribute("Name", mergeScript.Name));
            vi.Xml.Add(xml);
            return new DataAccessor(terminal.Diagram, vi.AddDataItem(xml), isInput ? Direction.Output : Direction.Input);
        }
    }
}

namespace NationalInstruments.Compiler.SourceModel.DfirNodes.VICompiler
{
    /// <summary>
    /// A call of a VI: on a diagram, it has a terminal for each control (input) and indicator
    /// (output) of its target VI, named as they are.
    /// </summary>
    public sealed class MethodCall : Node
    {
        private QualifiedName _target;

        internal MethodCall()
            : base(new XElement("MethodCall"))
        {
        }

        public QualifiedName Target
        {
            get => _target;
            set
            {
                _target = value;
                Xml.SetAttributeValue("Target", value.ToUserVisibleString());
            }
        }

        internal override void OnAdded()
        {
            var target = Diagram.VI.Envoy.TargetScope.ResolveAsync(Target).Result.Select(envoy => envoy.ReferenceDefinition).OfType<VirtualInstrument>().First();
            OwnTerminals.AddRange(target.DataItems.Select(item => new WireableTerminal(this, item.Name, item.PreferredDirection)));
        }
    }
}

namespace NationalInstruments.Compiler.SourceModel.DfirNodes.MocCompiler
{
    public static class MocCommonMethodCall
    {
        public static MethodCall Create(ElementCreateInfo createInfo) => new MethodCall();
    }
}

namespace NationalInstruments.MocCommon.SourceModel
{
    [Flags]
    public enum FieldAccessPolicy
    {
        Read = 1,
        Write = 2,
        Reset = 4
    }

    public sealed class UdrClass : Element
    {
        internal UdrClass(XElement xml)
        {
            AbsoluteName = QualifiedName.Parse((string)xml.Attribute("Name"));
            LongName = (string)xml.Attribute("LongName");
            Properties = xml.Elements("Property").Select(property => new UdrProperty(property)).ToList();
        }

        public QualifiedName AbsoluteName { get; }

        public string LongName { get; }

        public IEnumerable<UdrProperty> Properties { get; }
    }

    public sealed class UdrProperty
    {
        internal UdrProperty(XElement xml)
        {
            LongName = (string)xml.Attribute("LongName");
            ShortName = (string)xml.Attribute("ShortName");
            DataType = new NIType((string)xml.Attribute("DataType"));
            UdrIdentifier = (string)xml.Attribute("Id");
            HelpDescription = (string)xml.Attribute("Help");
            FieldAccessPolicy = (FieldAccessPolicy)Enum.Parse(typeof(FieldAccessPolicy), (string)xml.Attribute("Access"));
        }

        public string LongName { get; }

        public string ShortName { get; }

        public NIType DataType { get; }

        public string UdrIdentifier { get; }

        public string HelpDescription { get; }

        public FieldAccessPolicy FieldAccessPolicy { get; }
    }

    public static class TypeDefinitionHelpers
    {
        private static readonly ConditionalWeakTable<UdrClass, NIType> DataTypes = new ConditionalWeakTable<UdrClass, NIType>();

        public static NIType GetDataTypeFromCacheOrCreate(UdrClass udrClass) =>
            DataTypes.GetValue(udrClass, created => new NIType(created.AbsoluteName.ToUserVisibleString()));
    }

    public sealed class PropertyItem
    {
        public PropertyItem(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }

    /// <summary>
    /// Reads or writes properties of an instance: a reference input of its instance type, then one
    /// item terminal for each vertical chunk.
    /// </summary>
    public sealed class PropertyNode : Node
    {
        private NIType _instanceDataType;

        private PropertyNode()
            : base(new XElement("PropertyNode"))
        {
            OwnTerminals.Add(new WireableTerminal(this, "reference", Direction.Input));
        }

        public NIType InstanceDataType
        {
            get => _instanceDataType;
            set
            {
                _instanceDataType = value;
                Xml.SetAttributeValue("Type", value);
            }
        }

        public IEnumerable<PropertyItemTerminal> PropertyItemTerminalsInSemanticOrder => OwnTerminals.OfType<PropertyItemTerminal>();

        public static PropertyNode Create(ElementCreateInfo createInfo) => new PropertyNode();

        public void SetVerticalChunkCount(int count, GrowNodeResizeDirection direction)
        {
            while (PropertyItemTerminalsInSemanticOrder.Count() < count)
            {
                AddTerminal(new PropertyItemTerminal(this));
            }

            while (PropertyItemTerminalsInSemanticOrder.Count() > count)
            {
                var last = PropertyItemTerminalsInSemanticOrder.Last();
                OwnTerminals.Remove(last);
                last.Xml.Remove();
            }
        }

        /// <summary>
        /// A terminal that the node already has stays there once.
        /// </summary>
        public void AddTerminal(PropertyItemTerminal terminal)
        {
            if (!OwnTerminals.Contains(terminal))
            {
                OwnTerminals.Add(terminal);
                Xml.Add(terminal.Xml);
            }
        }
    }

    public sealed class PropertyItemTerminal : WireableTerminal
    {
        private PropertyItem _property;

        internal PropertyItemTerminal(PropertyNode node)
            : base(node, null, Direction.Output)
        {
        }

        public PropertyItem Property
        {
            get => _property;
            set
            {
                _property = value;
                Name = value.Path;
                Xml.SetAttributeValue("Path", value.Path);
            }
        }

        public override Direction Direction
        {
            get => base.Direction;
            set
            {
                base.Direction = value;
                Xml.SetAttributeValue("Direction", value);
            }
        }

        internal XElement Xml { get; } = new XElement("Item");
    }
}
