// Plain stand-in for the Workflow Foundation 4 runtime (System.Activities), which Mono lacks:
// arguments with plain expressions, and the one statement, Assign<T>, that lets a rule compute.
using System.ComponentModel;
using System.Globalization;

namespace System.Activities
{
    /// <summary>
    /// Its expression is plain text: "[Name]" is the workflow argument of that name, and any other
    /// text is a literal of the argument's type.
    /// </summary>
    public abstract class Argument
    {
        internal string ExpressionText;

        internal Argument()
        {
        }

        internal static Argument Create(Type argumentType, string expressionText)
        {
            Argument argument = (Argument)Activator.CreateInstance(argumentType);
            argument.ExpressionText = expressionText;
            return argument;
        }

        public T Get<T>(ActivityContext context)
        {
            string name = ReferencedName();
            if (name == null)
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(ExpressionText);
            }
            if (!context.Executor.Arguments.ContainsKey(name))
            {
                throw new InvalidOperationException(string.Format("'{0}' is not declared.", name));
            }
            return (T)context.Executor.Arguments[name];
        }

        public void Set(ActivityContext context, object value)
        {
            string name = ReferencedName();
            if (name == null || !context.Executor.Arguments.ContainsKey(name))
            {
                throw new InvalidOperationException(string.Format("'{0}' can't be assigned to.", ExpressionText));
            }
            context.Executor.Arguments[name] = value;
        }

        private string ReferencedName()
        {
            string text = ExpressionText.Trim();
            if (text.StartsWith("[") && text.EndsWith("]"))
            {
                return text.Substring(1, text.Length - 2).Trim();
            }
            return null;
        }
    }

    [TypeConverter(typeof(ArgumentConverter))]
    public sealed class InArgument<T> : Argument
    {
        public T Get(ActivityContext context)
        {
            return Get<T>(context);
        }
    }

    [TypeConverter(typeof(ArgumentConverter))]
    public sealed class OutArgument<T> : Argument
    {
        public void Set(ActivityContext context, T value)
        {
            base.Set(context, value);
        }
    }

    [TypeConverter(typeof(ArgumentConverter))]
    public sealed class InOutArgument<T> : Argument
    {
    }

    /// <summary>
    /// Writes an argument as its expression text. Mono gives a converter no target type on read,
    /// so ActivityXamlServices turns the text back into arguments itself.
    /// </summary>
    internal sealed class ArgumentConverter : TypeConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            return ((Argument)value).ExpressionText;
        }
    }

    /// <summary>
    /// Sets To to the value of Value. It lives beside the other XAML-visible types rather than in
    /// System.Activities.Statements.
    /// </summary>
    public sealed class Assign<T> : NativeActivity
    {
        public OutArgument<T> To { get; set; }

        public InArgument<T> Value { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            To.Set(context, Value.Get(context));
        }
    }
}
