// Stand-in for .NET Framework's System.Activities (Windows Workflow Foundation), which Mono ships
// without and no registry serves. It holds only the members this project calls, and runs a
// workflow synchronously on the caller's thread.
namespace System.Activities
{
    using System.Collections.Generic;

    public delegate void BookmarkCallback(NativeActivityContext context, Bookmark bookmark, object value);

    public delegate void CompletionCallback(NativeActivityContext context, ActivityInstance completedInstance);

    public delegate void FaultCallback(NativeActivityFaultContext faultContext, Exception propagatedException, ActivityInstance propagatedFrom);

    /// <summary>
    /// Marks an argument that a workflow must give.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    /// <summary>
    /// A workflow variable.
    /// </summary>
    public abstract class Variable
    {
    }

    /// <summary>
    /// Base of every workflow activity.
    /// </summary>
    public abstract class Activity
    {
        protected Activity()
        {
            DisplayName = GetType().Name;
        }

        public string DisplayName { get; set; }

        internal virtual void PrepareMetadata(NativeActivityMetadata metadata)
        {
        }

        internal virtual void Run(NativeActivityContext context)
        {
        }

        internal virtual bool MayInduceIdle
        {
            get { return false; }
        }
    }

    /// <summary>
    /// An activity whose Execute works on the runtime through its context.
    /// </summary>
    public abstract class NativeActivity : Activity
    {
        protected virtual void CacheMetadata(NativeActivityMetadata metadata)
        {
        }

        protected abstract void Execute(NativeActivityContext context);

        protected virtual bool CanInduceIdle
        {
            get { return false; }
        }

        internal override void PrepareMetadata(NativeActivityMetadata metadata)
        {
            CacheMetadata(metadata);
        }

        internal override void Run(NativeActivityContext context)
        {
            Execute(context);
        }

        internal override bool MayInduceIdle
        {
            get { return CanInduceIdle; }
        }
    }

    /// <summary>
    /// The constant value an argument is given in the workflow's definition.
    /// </summary>
    internal sealed class Literal<T> : Activity
    {
        private readonly T _value;

        public Literal(T value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value == null ? String.Empty : _value.ToString();
        }
    }

    /// <summary>
    /// An input argument given from a value.
    /// </summary>
    public sealed class InArgument<T>
    {
        public InArgument(T value)
        {
            Expression = new Literal<T>(value);
        }

        public Activity Expression { get; private set; }

        public static implicit operator InArgument<T>(T value)
        {
            return new InArgument<T>(value);
        }
    }

    /// <summary>
    /// A named point at which a workflow waits to be resumed.
    /// </summary>
    public sealed class Bookmark
    {
        internal Bookmark(BookmarkCallback callback, BookmarkOptions options, NativeActivityContext context)
        {
            Callback = callback;
            Options = options;
            Context = context;
        }

        internal BookmarkCallback Callback { get; private set; }

        internal BookmarkOptions Options { get; private set; }

        internal NativeActivityContext Context { get; private set; }
    }

    [Flags]
    public enum BookmarkOptions
    {
        None = 0,
        MultipleResume = 1,
    }

    /// <summary>
    /// One run of an activity.
    /// </summary>
    public sealed class ActivityInstance
    {
        internal ActivityInstance(Activity activity)
        {
            Activity = activity;
        }

        public Activity Activity { get; private set; }
    }

    /// <summary>
    /// Collects the children an activity declares.
    /// </summary>
    public sealed class NativeActivityMetadata
    {
        internal readonly List<Activity> Children = new List<Activity>();

        public void AddImplementationChild(Activity child)
        {
            Children.Add(child);
        }

        /// <summary>
        /// Declares a variable for the implementation children; the stand-in keeps no variable
        /// values, so it only takes the declaration.
        /// </summary>
        public void AddImplementationVariable(Variable variable)
        {
        }
    }

    /// <summary>
    /// What an executing activity sees of the runtime.
    /// </summary>
    public class NativeActivityContext
    {
        internal readonly List<Action> Scheduled = new List<Action>();

        internal NativeActivityContext(WorkflowApplication application, Activity activity)
        {
            Application = application;
            Activity = activity;
        }

        internal WorkflowApplication Application { get; private set; }

        internal Activity Activity { get; private set; }

        public Bookmark CreateBookmark(string name, BookmarkCallback callback, BookmarkOptions options)
        {
            if (!Activity.MayInduceIdle)
                throw new InvalidOperationException(String.Format("'{0}' cannot create bookmarks: CanInduceIdle is false.", Activity.DisplayName));

            var bookmark = new Bookmark(callback, options, this);
            Application.Bookmarks[name] = bookmark;
            return bookmark;
        }

        public ActivityInstance ScheduleActivity(Activity activity, CompletionCallback onCompleted, FaultCallback onFaulted)
        {
            var instance = new ActivityInstance(activity);
            Scheduled.Add(() => Application.RunChild(this, instance, onCompleted, onFaulted));
            return instance;
        }
    }

    /// <summary>
    /// The context a fault callback runs in.
    /// </summary>
    public sealed class NativeActivityFaultContext : NativeActivityContext
    {
        internal NativeActivityFaultContext(NativeActivityContext context)
            : base(context.Application, context.Activity)
        {
        }

        internal bool Handled { get; private set; }

        /// <summary>
        /// Marks the fault handled; one left unhandled goes on to the host.
        /// </summary>
        public void HandleFault()
        {
            Handled = true;
        }
    }

    /// <summary>
    /// Hosts one workflow: prepares and executes its root, then resumes its bookmarks.
    /// </summary>
    public sealed class WorkflowApplication
    {
        internal readonly Dictionary<string, Bookmark> Bookmarks = new Dictionary<string, Bookmark>();

        private readonly Activity _root;

        public WorkflowApplication(Activity root)
        {
            _root = root;
        }

        public void Run()
        {
            Prepare(_root);
            Execute(new NativeActivityContext(this, _root));
        }

        /// <summary>
        /// Calls the named bookmark's callback with the value, then runs what it scheduled.
        /// </summary>
        public void ResumeBookmark(string name, object value)
        {
            var bookmark = Bookmarks[name];
            if (!bookmark.Options.HasFlag(BookmarkOptions.MultipleResume))
                Bookmarks.Remove(name);

            bookmark.Callback(bookmark.Context, bookmark, value);
            RunScheduled(bookmark.Context);
        }

        private static void Prepare(Activity activity)
        {
            var metadata = new NativeActivityMetadata();
            activity.PrepareMetadata(metadata);
            metadata.Children.ForEach(Prepare);
        }

        private void Execute(NativeActivityContext context)
        {
            context.Activity.Run(context);
            RunScheduled(context);
        }

        /// <summary>
        /// Executes a scheduled activity, then calls its fault callback if it threw, and rethrows
        /// when that callback leaves the fault unhandled; else calls its completion callback.
        /// </summary>
        internal void RunChild(NativeActivityContext parent, ActivityInstance instance, CompletionCallback onCompleted, FaultCallback onFaulted)
        {
            try
            {
                Execute(new NativeActivityContext(this, instance.Activity));
            }
            catch (Exception ex)
            {
                var faultContext = new NativeActivityFaultContext(parent);
                onFaulted(faultContext, ex, instance);
                if (!faultContext.Handled)
                    throw;
                return;
            }
            onCompleted(parent, instance);
        }

        private static void RunScheduled(NativeActivityContext context)
        {
            while (context.Scheduled.Count > 0)
            {
                var next = context.Scheduled[0];
                context.Scheduled.RemoveAt(0);
                next();
            }
        }
    }
}
