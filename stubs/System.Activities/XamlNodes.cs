// Plain stand-in for the Workflow Foundation 4 runtime (System.Activities), which Mono lacks: a
// buffer of XAML nodes, since Mono's System.Xaml has no working XamlNodeList.
using System.Collections.Generic;
using System.Xaml;

namespace System.Activities.XamlIntegration
{
    internal struct XamlNode
    {
        public XamlNodeType NodeType;
        public object Data;

        public XamlNode(XamlReader reader)
        {
            NodeType = reader.NodeType;
            switch (NodeType)
            {
                case XamlNodeType.NamespaceDeclaration:
                    Data = reader.Namespace;
                    break;
                case XamlNodeType.StartObject:
                    Data = reader.Type;
                    break;
                case XamlNodeType.StartMember:
                    Data = reader.Member;
                    break;
                default:
                    Data = reader.Value;
                    break;
            }
        }

        /// <summary>
        /// How far the node moves into (1) or out of (-1) the tree.
        /// </summary>
        public int Depth
        {
            get
            {
                switch (NodeType)
                {
                    case XamlNodeType.StartObject:
                    case XamlNodeType.GetObject:
                    case XamlNodeType.StartMember:
                        return 1;
                    case XamlNodeType.EndObject:
                    case XamlNodeType.EndMember:
                        return -1;
                    default:
                        return 0;
                }
            }
        }

        public void WriteTo(XamlWriter writer)
        {
            switch (NodeType)
            {
                case XamlNodeType.NamespaceDeclaration:
                    writer.WriteNamespace((NamespaceDeclaration)Data);
                    break;
                case XamlNodeType.StartObject:
                    writer.WriteStartObject((XamlType)Data);
                    break;
                case XamlNodeType.GetObject:
                    writer.WriteGetObject();
                    break;
                case XamlNodeType.EndObject:
                    writer.WriteEndObject();
                    break;
                case XamlNodeType.StartMember:
                    writer.WriteStartMember((XamlMember)Data);
                    break;
                case XamlNodeType.EndMember:
                    writer.WriteEndMember();
                    break;
                case XamlNodeType.Value:
                    writer.WriteValue(Data);
                    break;
            }
        }
    }

    internal sealed class XamlNodeReader : XamlReader
    {
        private readonly List<XamlNode> _nodes;
        private readonly XamlSchemaContext _schemaContext;
        private int _index = -1;

        public XamlNodeReader(List<XamlNode> nodes, XamlSchemaContext schemaContext)
        {
            _nodes = nodes;
            _schemaContext = schemaContext;
        }

        private XamlNode Current
        {
            get { return _index >= 0 && _index < _nodes.Count ? _nodes[_index] : new XamlNode(); }
        }

        public override bool Read()
        {
            if (_index < _nodes.Count)
            {
                _index++;
            }
            return _index < _nodes.Count;
        }

        public override XamlNodeType NodeType
        {
            get { return Current.NodeType; }
        }

        public override bool IsEof
        {
            get { return _index >= _nodes.Count; }
        }

        public override NamespaceDeclaration Namespace
        {
            get { return NodeType == XamlNodeType.NamespaceDeclaration ? (NamespaceDeclaration)Current.Data : null; }
        }

        public override XamlType Type
        {
            get { return NodeType == XamlNodeType.StartObject ? (XamlType)Current.Data : null; }
        }

        public override object Value
        {
            get { return NodeType == XamlNodeType.Value ? Current.Data : null; }
        }

        public override XamlMember Member
        {
            get { return NodeType == XamlNodeType.StartMember ? (XamlMember)Current.Data : null; }
        }

        public override XamlSchemaContext SchemaContext
        {
            get { return _schemaContext; }
        }
    }

    /// <summary>
    /// Keeps the nodes of an ActivityBuilder and, when closed, writes them to the inner writer as
    /// <c>&lt;Activity x:Class&gt;</c>: x:Class first, then x:Members, then the body.
    /// </summary>
    internal sealed class BuilderWriter : XamlWriter
    {
        private static readonly string[] MemberOrder = { "Name", "Properties", "Implementation" };
        private readonly List<XamlNode> _nodes = new List<XamlNode>();
        private readonly XamlWriter _innerWriter;

        public BuilderWriter(XamlWriter innerWriter)
        {
            _innerWriter = innerWriter;
        }

        public override XamlSchemaContext SchemaContext
        {
            get { return _innerWriter.SchemaContext; }
        }

        public override void WriteGetObject()
        {
            Add(XamlNodeType.GetObject, null);
        }

        public override void WriteStartObject(XamlType type)
        {
            Add(XamlNodeType.StartObject, type);
        }

        public override void WriteEndObject()
        {
            Add(XamlNodeType.EndObject, null);
        }

        public override void WriteStartMember(XamlMember xamlMember)
        {
            Add(XamlNodeType.StartMember, xamlMember);
        }

        public override void WriteEndMember()
        {
            Add(XamlNodeType.EndMember, null);
        }

        public override void WriteValue(object value)
        {
            Add(XamlNodeType.Value, value);
        }

        public override void WriteNamespace(NamespaceDeclaration namespaceDeclaration)
        {
            Add(XamlNodeType.NamespaceDeclaration, namespaceDeclaration);
        }

        private void Add(XamlNodeType nodeType, object data)
        {
            _nodes.Add(new XamlNode() { NodeType = nodeType, Data = data });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                Flush();
                _innerWriter.Close();
            }
            base.Dispose(disposing);
        }

        private void Flush()
        {
            XamlType builderType = SchemaContext.GetXamlType(typeof(ActivityBuilder));
            int root = _nodes.FindIndex(node => node.NodeType != XamlNodeType.NamespaceDeclaration);
            if (root < 0 || _nodes[root].Data as XamlType != builderType)
            {
                _nodes.ForEach(node => node.WriteTo(_innerWriter));
                return;
            }

            _nodes.GetRange(0, root).ForEach(node => node.WriteTo(_innerWriter));
            _innerWriter.WriteStartObject(SchemaContext.GetXamlType(typeof(Activity)));

            // Each member of the builder runs from its StartMember to its matching EndMember.
            List<int> memberStarts = new List<int>();
            int depth = 0;
            for (int index = root + 1; index < _nodes.Count - 1; index++)
            {
                if (depth == 0)
                {
                    memberStarts.Add(index);
                }
                depth += _nodes[index].Depth;
            }
            foreach (string name in MemberOrder)
            {
                foreach (int start in memberStarts)
                {
                    if (((XamlMember)_nodes[start].Data).Name == name)
                    {
                        WriteMember(start);
                    }
                }
            }

            _innerWriter.WriteEndObject();
        }

        private void WriteMember(int start)
        {
            XamlType activityType = SchemaContext.GetXamlType(typeof(Activity));
            XamlType propertyType = SchemaContext.GetXamlType(typeof(DynamicActivityProperty));
            string name = ((XamlMember)_nodes[start].Data).Name;

            _innerWriter.WriteStartMember(name == "Name" ? XamlLanguage.Class : name == "Properties" ? XamlLanguage.Members : activityType.GetMember(name));
            int depth = 1;
            for (int index = start + 1; depth > 0; index++)
            {
                XamlNode node = _nodes[index];
                if (node.NodeType == XamlNodeType.StartMember && _nodes[index + 1].Data as XamlType == XamlLanguage.Null)
                {
                    // A member left null is not written, so the members after it can still be
                    // attributes: Mono can't read a member element that holds only text.
                    index += 3;
                    continue;
                }
                depth += node.Depth;
                if (node.NodeType == XamlNodeType.StartObject && node.Data as XamlType == propertyType)
                {
                    node.Data = XamlLanguage.Property;
                }
                else if (node.NodeType == XamlNodeType.StartMember && ((XamlMember)node.Data).DeclaringType == propertyType)
                {
                    node.Data = XamlLanguage.Property.GetMember(((XamlMember)node.Data).Name);
                }
                node.WriteTo(_innerWriter);
            }
        }
    }
}
