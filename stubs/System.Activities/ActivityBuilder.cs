// Plain stand-in for the Workflow Foundation 4 runtime (System.Activities), which Mono lacks: an
// activity defined in XAML, as a builder to edit and as a DynamicActivity to run.
using System.Collections.ObjectModel;
using System.Windows.Markup;

namespace System.Activities
{
    /// <summary>
    /// The <c>&lt;Activity x:Class&gt;</c> XAML form: its name, its arguments and its body.
    /// </summary>
    [ContentProperty("Implementation")]
    public sealed class ActivityBuilder
    {
        private readonly KeyedCollection<string, DynamicActivityProperty> _properties = new DynamicActivityPropertyCollection();

        public string Name { get; set; }

        public KeyedCollection<string, DynamicActivityProperty> Properties
        {
            get { return _properties; }
        }

        public Activity Implementation { get; set; }
    }

    /// <summary>
    /// An argument of an activity defined in XAML; Type is InArgument&lt;T&gt;, OutArgument&lt;T&gt;
    /// or InOutArgument&lt;T&gt;.
    /// </summary>
    public class DynamicActivityProperty
    {
        public string Name { get; set; }

        public Type Type { get; set; }
    }

    /// <summary>
    /// An activity defined in XAML, ready to run: WorkflowInvoker binds its arguments.
    /// </summary>
    public sealed class DynamicActivity : Activity
    {
        private readonly KeyedCollection<string, DynamicActivityProperty> _properties = new DynamicActivityPropertyCollection();

        public string Name { get; set; }

        public KeyedCollection<string, DynamicActivityProperty> Properties
        {
            get { return _properties; }
        }
    }

    internal sealed class DynamicActivityPropertyCollection : KeyedCollection<string, DynamicActivityProperty>
    {
        protected override string GetKeyForItem(DynamicActivityProperty item)
        {
            return item.Name;
        }
    }
}
