// Stand-in for System.Workflow, the Windows Workflow Foundation 3 runtime (Mono ships only empty
// System.Workflow assemblies). It runs one activity per instance on a worker thread: Execute returning
// Closed completes the instance, an exception terminates it, Executing keeps it running until its
// context's CloseActivity. Services are handed to activities by type through GetService.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;

namespace System.Workflow.Activities
{
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class ExternalDataExchangeAttribute : Attribute { }

    [Serializable]
    public class ExternalDataEventArgs : EventArgs
    {
        public ExternalDataEventArgs(Guid instanceId) { InstanceId = instanceId; }
        public Guid InstanceId { get; private set; }
    }

    public class ExternalDataExchangeService
    {
        internal readonly List<object> Services = new List<object>();
        public void AddService(object service) { Services.Add(service); }
    }

    public class SequentialWorkflowActivity : Activity { }
}

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus { Executing, Closed }

    public class Activity
    {
        protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }
    }

    public sealed class ActivityExecutionContext
    {
        private readonly System.Workflow.Runtime.WorkflowRuntime runtime;
        internal ActivityExecutionContext(System.Workflow.Runtime.WorkflowRuntime runtime) { this.runtime = runtime; }

        public T GetService<T>() { return (T)runtime.GetService(typeof(T)); }

        /// <summary>
        /// Raises WorkflowCompleted at once on the calling thread with empty args, unlike the
        /// runtime, whose completed args name the instance and carry its output parameters.
        /// </summary>
        public void CloseActivity() { runtime.RaiseCompleted(); }
    }
}

namespace System.Workflow.Runtime
{
    public class WorkflowCompletedEventArgs : EventArgs { }

    public class WorkflowTerminatedEventArgs : EventArgs
    {
        internal WorkflowTerminatedEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; private set; }
    }

    public class ServicesExceptionNotHandledEventArgs : EventArgs
    {
        internal ServicesExceptionNotHandledEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; private set; }
    }

    public class WorkflowRuntime : IDisposable
    {
        private readonly List<object> services = new List<object>();

        public event EventHandler<WorkflowCompletedEventArgs> WorkflowCompleted;
        public event EventHandler<WorkflowTerminatedEventArgs> WorkflowTerminated;
#pragma warning disable 67 // raised by a service failure, which no service here reports
        public event EventHandler<ServicesExceptionNotHandledEventArgs> ServicesExceptionNotHandled;
#pragma warning restore 67

        public bool IsStarted { get; private set; }

        public void AddService(object service) { services.Add(service); }
        public void StartRuntime() { IsStarted = true; }
        public void StopRuntime() { IsStarted = false; }
        public void Dispose() { StopRuntime(); }

        public WorkflowInstance CreateWorkflow(Type workflowType, Dictionary<string, object> namedArgumentValues)
        {
            if (workflowType == null) throw new ArgumentNullException("workflowType");
            Activity activity = (Activity)Activator.CreateInstance(workflowType);
            foreach (KeyValuePair<string, object> argument in namedArgumentValues)
            {
                System.Reflection.PropertyInfo property = workflowType.GetProperty(argument.Key);
                if (property == null) throw new ArgumentException("The workflow type " + workflowType.FullName + " has no public property " + argument.Key + ".");
                property.SetValue(activity, argument.Value, null);
            }
            return new WorkflowInstance(this, activity);
        }

        internal object GetService(Type serviceType)
        {
            foreach (object service in services)
            {
                if (serviceType.IsInstanceOfType(service)) return service;
                ExternalDataExchangeService exchange = service as ExternalDataExchangeService;
                if (exchange == null) continue;
                foreach (object local in exchange.Services)
                    if (serviceType.IsInstanceOfType(local)) return local;
            }
            return null;
        }

        internal void RaiseCompleted()
        {
            if (WorkflowCompleted != null) WorkflowCompleted(this, new WorkflowCompletedEventArgs());
        }

        internal void RaiseTerminated(Exception exception)
        {
            // These args carry only the exception, while the runtime's also name the instance.
            if (WorkflowTerminated != null) WorkflowTerminated(this, new WorkflowTerminatedEventArgs(exception));
        }
    }

    public sealed class WorkflowInstance
    {
        private readonly WorkflowRuntime runtime;
        private readonly Activity activity;

        internal WorkflowInstance(WorkflowRuntime runtime, Activity activity)
        {
            this.runtime = runtime;
            this.activity = activity;
            InstanceId = Guid.NewGuid();
        }

        public Guid InstanceId { get; private set; }

        public void Start()
        {
            // Each instance gets a new thread of its own, while the runtime's default scheduler
            // runs instances on the CLR thread pool.
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Run()
        {
            try
            {
                if (activity.Execute(new ActivityExecutionContext(runtime)) == ActivityExecutionStatus.Closed) runtime.RaiseCompleted();
            }
            catch (Exception ex)
            {
                runtime.RaiseTerminated(ex);
            }
        }
    }
}
