using System;
using System.Activities;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Markup;

namespace Enigma.RulesEngine.Activities {
    /// <summary>
    /// Represents a <see cref="RulesContainer"/> that can contain child activities.
    /// </summary>
    [ContentProperty("Activities")]
    public class RulesContainer : NativeActivity {
        [Browsable(false)]
        public Collection<Activity> Activities { get; set; }
        /// <summary>
        /// The position is kept in a workflow variable rather than a field because one activity
        /// object is shared by every running instance. Each instance keeps its own index, starting
        /// at 0.
        /// </summary>
        private Variable<int> activityIndex = new Variable<int>("ActivityIndex", 0);

        /// <summary>
        /// Initializes a new RulesContainer.
        /// </summary>
        public RulesContainer() : base() {
            // The collection is created here so that XAML content can add children to it directly.
            this.Activities = new Collection<Activity>();
        }

        /// <summary>
        /// Defines the children  inside this activity.
        /// </summary>
        /// <param name="metadata">Metadata container.</param>
        protected override void CacheMetadata(NativeActivityMetadata metadata) {
            Console.WriteLine("CacheMetadata");
            // The runtime schedules only children that are declared here.
            metadata.SetChildrenCollection(this.Activities);
            // The variable must be registered as an implementation variable, or reading and
            // writing it at run time fails.
            metadata.AddImplementationVariable(activityIndex);
        }

        /// <summary>
        /// Executes the child activities sequentially.
        /// </summary>
        /// <param name="context">Native Activity context.</param>
        protected override void Execute(NativeActivityContext context) {
            ScheduleNextActivity(context);
        }

        /// <summary>
        /// Called when a child activity has completed execution.
        /// </summary>
        /// <param name="context">Native Activity context.</param>
        /// <param name="completedInstance">Activity instance.</param>
        private void OnComplete(NativeActivityContext context, ActivityInstance completedInstance) {
            // Once cancellation is requested, no further child is scheduled, so the sequence ends
            // after the current child.
            if (!context.IsCancellationRequested) {
                ScheduleNextActivity(context);
            }
        }

        /// <summary>
        /// Called when a child activity raised an unhandled exception.
        /// </summary>
        /// <param name="faultContext">Fault context.</param>
        /// <param name="propagatedException">Exception.</param>
        /// <param name="propagatedFrom">Source of the exception.</param>
        private void OnFaulted(NativeActivityFaultContext faultContext, Exception propagatedException, ActivityInstance propagatedFrom) {
            // NOOP
        }

        /// <summary>
        /// Allows the activity to take action when a cancel request is received while it is executing.
        /// </summary>
        /// <param name="context">Activity context.</param>
        protected override void Cancel(NativeActivityContext context) {
            if (context.IsCancellationRequested) {
                // This cancels the child that is currently running. The container completes once
                // that child is done.
                context.CancelChildren();
            }
        }

        /// <summary>
        /// This member supports the .NET Framework infrastructure and is not intended to be used directly from your code.
        /// </summary>
        /// <param name="context"></param>
        protected override void Abort(NativeActivityAbortContext context) {
            base.Abort(context);
        }

        /// <summary>
        ///  Executes an activity.
        /// </summary>
        /// <param name="context">Native Activity context.</param>
        private void ScheduleNextActivity(NativeActivityContext context) {
            int currentIndex = activityIndex.Get(context);

            // If the collection is empty, nothing is scheduled and the activity completes at once.
            // With 3 children, indexes 0, 1 and 2 run, and the sequence stops when the index
            // reaches 3.
            if (currentIndex < this.Activities.Count) {
                context.ScheduleActivity(this.Activities[currentIndex], OnComplete, OnFaulted);
                currentIndex++;
                activityIndex.Set(context, currentIndex);
            }
        }
    }
}
