// Plain stand-in for the Workflow Foundation 4 runtime (System.Activities), which Mono lacks: reads
// and writes the <Activity x:Class> XAML form through Mono's own System.Xaml, turning it into an
// ActivityBuilder and back.
using System.Collections.Generic;
using System.Xaml;
using System.Xaml.Schema;

namespace System.Activities.XamlIntegration
{
    public static class ActivityXamlServices
    {
        /// <summary>
        /// An <c>&lt;Activity x:Class&gt;</c> document gives a DynamicActivity; any other gives its
        /// root activity.
        /// </summary>
        public static Activity Load(XamlReader xamlReader)
        {
            object root = XamlServices.Load(CreateBuilderReader(xamlReader));
            ActivityBuilder builder = root as ActivityBuilder;
            if (builder == null)
            {
                return (Activity)root;
            }

            DynamicActivity activity = new DynamicActivity() { Name = builder.Name, Implementation = builder.Implementation };
            foreach (DynamicActivityProperty property in builder.Properties)
            {
                activity.Properties.Add(property);
            }
            return activity;
        }

        /// <summary>
        /// Reads <c>&lt;Activity x:Class&gt;</c> as an ActivityBuilder: x:Class is its Name, each
        /// x:Property one of its Properties, and the body its Implementation. Argument text, such
        /// as "[Amount]", becomes argument objects.
        /// </summary>
        public static XamlReader CreateBuilderReader(XamlReader innerReader)
        {
            XamlSchemaContext context = innerReader.SchemaContext;
            XamlType activityType = context.GetXamlType(typeof(Activity));
            XamlType builderType = context.GetXamlType(typeof(ActivityBuilder));
            XamlType propertyType = context.GetXamlType(typeof(DynamicActivityProperty));
            NamespaceResolver namespaces = new NamespaceResolver();
            Stack<XamlType> objects = new Stack<XamlType>();
            Stack<XamlMember> members = new Stack<XamlMember>();
            List<XamlNode> nodes = new List<XamlNode>();
            bool isBuilder = false;

            while (innerReader.Read())
            {
                XamlNode node = new XamlNode(innerReader);
                switch (node.NodeType)
                {
                    case XamlNodeType.NamespaceDeclaration:
                        namespaces[innerReader.Namespace.Prefix] = innerReader.Namespace.Namespace;
                        break;

                    case XamlNodeType.StartObject:
                        if (objects.Count == 0 && innerReader.Type == activityType)
                        {
                            isBuilder = true;
                            node.Data = builderType;
                        }
                        else if (innerReader.Type == XamlLanguage.Property)
                        {
                            node.Data = propertyType;
                        }
                        objects.Push((XamlType)node.Data);
                        break;

                    case XamlNodeType.GetObject:
                        objects.Push(members.Peek().Type);
                        break;

                    case XamlNodeType.EndObject:
                        objects.Pop();
                        break;

                    case XamlNodeType.StartMember:
                        XamlMember member = innerReader.Member;
                        if (isBuilder && objects.Count == 1)
                        {
                            if (member == XamlLanguage.Base)
                            {
                                // Mono adds an xml:base member, which the builder has no place for.
                                while (innerReader.NodeType != XamlNodeType.EndMember)
                                {
                                    innerReader.Read();
                                }
                                continue;
                            }
                            member = BuilderMember(member, builderType);
                            if (member.Name == "Properties")
                            {
                                // Mono gives the x:Property items straight under x:Members, but
                                // the read-only Properties collection takes them as its items.
                                members.Push(member);
                                nodes.Add(new XamlNode() { NodeType = XamlNodeType.StartMember, Data = member });
                                nodes.Add(new XamlNode() { NodeType = XamlNodeType.GetObject });
                                member = XamlLanguage.Items;
                            }
                        }
                        else if (objects.Peek() == propertyType)
                        {
                            member = propertyType.GetMember(member.Name);
                        }
                        members.Push(member);
                        node.Data = member;
                        break;

                    case XamlNodeType.EndMember:
                        if (members.Pop() == XamlLanguage.Items && isBuilder && objects.Count == 1)
                        {
                            nodes.Add(node);
                            nodes.Add(new XamlNode() { NodeType = XamlNodeType.EndObject });
                            members.Pop();
                        }
                        break;

                    case XamlNodeType.Value:
                        string text = node.Data as string;
                        XamlMember valueMember = members.Peek();
                        if (text != null && valueMember == propertyType.GetMember("Type"))
                        {
                            node.Data = context.GetXamlType(XamlTypeName.Parse(text, namespaces)).UnderlyingType;
                        }
                        else if (text != null && valueMember.Type.UnderlyingType != null && valueMember.Type.UnderlyingType.IsSubclassOf(typeof(Argument)))
                        {
                            // Bracketed text such as "[Amount]" stays plain text here and is
                            // looked up by name only when the rule runs, whereas Workflow
                            // Foundation treats it as a Visual Basic expression.
                            node.Data = Argument.Create(valueMember.Type.UnderlyingType, text);
                        }
                        break;
                }
                nodes.Add(node);
            }
            return new XamlNodeReader(nodes, context);
        }

        /// <summary>
        /// Writes an ActivityBuilder as <c>&lt;Activity x:Class&gt;</c>, the form CreateBuilderReader
        /// reads. The document is written when the returned writer is closed.
        /// </summary>
        public static XamlWriter CreateBuilderWriter(XamlWriter innerWriter)
        {
            return new BuilderWriter(innerWriter);
        }

        private static XamlMember BuilderMember(XamlMember member, XamlType builderType)
        {
            if (member == XamlLanguage.Class)
            {
                return builderType.GetMember("Name");
            }
            if (member == XamlLanguage.Members)
            {
                return builderType.GetMember("Properties");
            }
            if (member.Name == "Implementation")
            {
                return builderType.GetMember("Implementation");
            }
            return member;
        }

        private sealed class NamespaceResolver : Dictionary<string, string>, IXamlNamespaceResolver
        {
            public string GetNamespace(string prefix)
            {
                string xamlNamespace;
                return TryGetValue(prefix, out xamlNamespace) ? xamlNamespace : null;
            }

            public IEnumerable<NamespaceDeclaration> GetNamespacePrefixes()
            {
                foreach (KeyValuePair<string, string> pair in this)
                {
                    yield return new NamespaceDeclaration(pair.Value, pair.Key);
                }
            }
        }
    }
}
