// Plain stand-in for the Workflow Foundation 4 runtime (System.Activities), which Mono lacks: a
// small executor that runs a workflow to its end on the calling thread.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.ExceptionServices;

namespace System.Activities
{
    public static class WorkflowInvoker
    {
        /// <summary>
        /// Binds the inputs to the workflow's arguments by name, runs it and returns its Out and
        /// InOut arguments by name.
        /// </summary>
        public static IDictionary<string, object> Invoke(Activity workflow, IDictionary<string, object> inputs)
        {
            return new WorkflowExecutor(workflow, inputs).Run();
        }
    }

    /// <summary>
    /// Runs scheduled work last in, first out. An instance completes once its step has returned and
    /// it has no running child; its parent's completion callback then runs as the next step.
    /// </summary>
    internal sealed class WorkflowExecutor
    {
        internal readonly Dictionary<string, object> Arguments = new Dictionary<string, object>();
        private readonly Stack<Action> _work = new Stack<Action>();
        private readonly Activity _workflow;
        private readonly KeyedCollection<string, DynamicActivityProperty> _properties;
        private Exception _fault;

        internal WorkflowExecutor(Activity workflow, IDictionary<string, object> inputs)
        {
            _workflow = workflow;
            DynamicActivity dynamicActivity = workflow as DynamicActivity;
            _properties = dynamicActivity != null ? dynamicActivity.Properties : new DynamicActivityPropertyCollection();

            foreach (DynamicActivityProperty property in _properties)
            {
                Type valueType = property.Type.GetGenericArguments()[0];
                object value;
                if (inputs == null || !inputs.TryGetValue(property.Name, out value))
                {
                    value = valueType.IsValueType ? Activator.CreateInstance(valueType) : null;
                }
                Arguments[property.Name] = value;
            }
        }

        internal IDictionary<string, object> Run()
        {
            Schedule(_workflow, null, null, null);
            while (_work.Count > 0)
            {
                _work.Pop()();
            }
            if (_fault != null)
            {
                ExceptionDispatchInfo.Capture(_fault).Throw();
            }

            Dictionary<string, object> outputs = new Dictionary<string, object>();
            foreach (DynamicActivityProperty property in _properties)
            {
                Type argumentType = property.Type.GetGenericTypeDefinition();
                if (argumentType == typeof(OutArgument<>) || argumentType == typeof(InOutArgument<>))
                {
                    outputs.Add(property.Name, Arguments[property.Name]);
                }
            }
            return outputs;
        }

        internal ActivityInstance Schedule(Activity activity, ActivityInstance parent, CompletionCallback onCompleted, FaultCallback onFaulted)
        {
            ActivityInstance instance = new ActivityInstance(activity, parent, onCompleted, onFaulted);
            if (parent != null)
            {
                parent.Children.Add(instance);
            }
            _work.Push(() => Execute(instance));
            return instance;
        }

        private void Execute(ActivityInstance instance)
        {
            Activity activity = instance.Activity;
            if (activity.ImplementationVariables == null)
            {
                activity.ImplementationVariables = new Collection<Variable>();
                activity.InternalCacheMetadata(new NativeActivityMetadata(activity));
            }
            foreach (Variable variable in activity.ImplementationVariables)
            {
                instance.Variables[variable] = variable.DefaultValue;
            }

            Step(instance, () => activity.InternalExecute(new NativeActivityContext(this, instance)));
        }

        private void Step(ActivityInstance instance, Action step)
        {
            try
            {
                step();
            }
            catch (Exception exception)
            {
                Fault(instance, exception);
                return;
            }

            ActivityInstance parent = instance.Parent;
            if (instance.Children.Count > 0 || parent == null)
            {
                return;
            }
            parent.Children.Remove(instance);
            _work.Push(() => Step(parent, () =>
            {
                if (instance.OnCompleted != null)
                {
                    instance.OnCompleted(new NativeActivityContext(this, parent), instance);
                }
            }));
        }

        /// <summary>
        /// Nothing here can handle a fault, so it goes through every fault callback up to the root
        /// and ends the run, as an unhandled fault does.
        /// </summary>
        private void Fault(ActivityInstance instance, Exception exception)
        {
            for (ActivityInstance faulted = instance; faulted.Parent != null; faulted = faulted.Parent)
            {
                if (faulted.OnFaulted != null)
                {
                    faulted.OnFaulted(new NativeActivityFaultContext(this, faulted.Parent), exception, instance);
                }
            }
            _work.Clear();
            _fault = exception;
        }
    }
}
