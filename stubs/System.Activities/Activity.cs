// Plain stand-in for the Workflow Foundation 4 runtime (System.Activities), which Mono lacks: the
// activity model that RulesContainer builds on. Only the members the parts call keep the real
// API's shape; everything XAML can see lives in this one CLR namespace (see AssemblyInfo.cs).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Markup;

namespace System.Activities
{
    /// <summary>
    /// The base of every activity. Implementation holds the body that <c>&lt;Activity x:Class&gt;</c>
    /// XAML gives; an activity with one runs it.
    /// </summary>
    [ContentProperty("Implementation")]
    public abstract class Activity
    {
        /// <summary>
        /// Declared by CacheMetadata when the activity first runs; null until then.
        /// </summary>
        internal Collection<Variable> ImplementationVariables;

        protected Activity()
        {
        }

        [Browsable(false)]
        public Activity Implementation { get; set; }

        internal virtual void InternalCacheMetadata(NativeActivityMetadata metadata)
        {
        }

        internal virtual void InternalExecute(NativeActivityContext context)
        {
            if (Implementation != null)
            {
                context.ScheduleActivity(Implementation, null, null);
            }
        }
    }

    public abstract class NativeActivity : Activity
    {
        protected NativeActivity()
        {
        }

        protected virtual void CacheMetadata(NativeActivityMetadata metadata)
        {
        }

        protected abstract void Execute(NativeActivityContext context);

        protected virtual void Cancel(NativeActivityContext context)
        {
            context.CancelChildren();
        }

        protected virtual void Abort(NativeActivityAbortContext context)
        {
        }

        internal override void InternalCacheMetadata(NativeActivityMetadata metadata)
        {
            CacheMetadata(metadata);
        }

        internal override void InternalExecute(NativeActivityContext context)
        {
            Execute(context);
        }
    }

    public abstract class ActivityDelegate
    {
        protected ActivityDelegate()
        {
        }
    }

    public delegate void CompletionCallback(NativeActivityContext context, ActivityInstance completedInstance);

    public delegate void FaultCallback(NativeActivityFaultContext faultContext, Exception propagatedException, ActivityInstance propagatedFrom);

    /// <summary>
    /// One run of an activity: its place in the tree of running activities and its own variables.
    /// </summary>
    public sealed class ActivityInstance
    {
        internal readonly ActivityInstance Parent;
        internal readonly CompletionCallback OnCompleted;
        internal readonly FaultCallback OnFaulted;
        internal readonly List<ActivityInstance> Children = new List<ActivityInstance>();
        internal readonly Dictionary<Variable, object> Variables = new Dictionary<Variable, object>();
        internal bool IsCancellationRequested;

        internal ActivityInstance(Activity activity, ActivityInstance parent, CompletionCallback onCompleted, FaultCallback onFaulted)
        {
            Activity = activity;
            Parent = parent;
            OnCompleted = onCompleted;
            OnFaulted = onFaulted;
        }

        public Activity Activity { get; private set; }
    }

    public struct NativeActivityMetadata
    {
        private readonly Activity _activity;

        internal NativeActivityMetadata(Activity activity)
        {
            _activity = activity;
        }

        /// <summary>
        /// Children are scheduled by reference, so the stand-in has nothing to record for them.
        /// </summary>
        public void SetChildrenCollection(Collection<Activity> children)
        {
        }

        public void AddImplementationVariable(Variable variable)
        {
            _activity.ImplementationVariables.Add(variable);
        }
    }

    public class ActivityContext
    {
        internal readonly WorkflowExecutor Executor;
        internal readonly ActivityInstance Instance;

        internal ActivityContext(WorkflowExecutor executor, ActivityInstance instance)
        {
            Executor = executor;
            Instance = instance;
        }
    }

    public class NativeActivityContext : ActivityContext
    {
        internal NativeActivityContext(WorkflowExecutor executor, ActivityInstance instance)
            : base(executor, instance)
        {
        }

        public bool IsCancellationRequested
        {
            get { return Instance.IsCancellationRequested; }
        }

        public ActivityInstance ScheduleActivity(Activity activity, CompletionCallback onCompleted, FaultCallback onFaulted)
        {
            return Executor.Schedule(activity, Instance, onCompleted, onFaulted);
        }

        public void CancelChildren()
        {
            foreach (ActivityInstance child in Instance.Children)
            {
                child.IsCancellationRequested = true;
            }
        }
    }

    public sealed class NativeActivityFaultContext : NativeActivityContext
    {
        internal NativeActivityFaultContext(WorkflowExecutor executor, ActivityInstance instance)
            : base(executor, instance)
        {
        }
    }

    /// <summary>
    /// The stand-in never aborts a run, so it makes none of these.
    /// </summary>
    public sealed class NativeActivityAbortContext : ActivityContext
    {
        private NativeActivityAbortContext()
            : base(null, null)
        {
        }
    }

    public abstract class Variable
    {
        internal Variable()
        {
        }

        public string Name { get; set; }

        internal abstract object DefaultValue { get; }
    }

    /// <summary>
    /// Its value lives in the running instance of the activity that declared it.
    /// </summary>
    public sealed class Variable<T> : Variable
    {
        private readonly T _default;

        public Variable(string name, T defaultValue)
        {
            Name = name;
            _default = defaultValue;
        }

        internal override object DefaultValue
        {
            get { return _default; }
        }

        public T Get(ActivityContext context)
        {
            return (T)context.Instance.Variables[this];
        }

        public void Set(ActivityContext context, T value)
        {
            context.Instance.Variables[this] = value;
        }
    }
}
