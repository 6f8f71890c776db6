/*
 * Runs a list of user-step child activities that outside callers trigger one at a time by resuming
 * a single shared bookmark, rather than in a fixed order. Execute numbers the children and creates
 * the bookmark. Each resume names a child, which is checked against the ordering and re-run rules
 * and then scheduled. Completion, fault and external status updates all refresh the cached next
 * pending child, recompute the sequence's own Status and raise UserStepSequenceChanged with a
 * message. The lambdas cast every child to UserStepActivity, so every child must be one.
 */
namespace Common.Activities
{
    using System;
    using System.Activities;
    using System.Activities.Statements;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;

    using System.Text;


    /// <summary>
    /// Delegate for UserStep Status Changed events
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void UserStepSequenceChangedEventHandler(object sender, UserStepSequenceChangedEventArgs e);

    /// <summary>
    /// UserStepSequence Class inheriting NativeActivity
    /// </summary>
    [Designer("System.Activities.Core.Presentation.SequenceDesigner, System.Activities.Core.Presentation")]
    public class UserStepSequence : NativeActivity
    {
        [RequiredArgument]
        public InArgument<bool> Ordered { get; set; }

        [RequiredArgument]
        public InArgument<string> BookmarkName { get; set; }

        [Browsable(false)]
        public Sequence InnerSequence { get; private set; }

        [Browsable(false)]
        public UserStepStatus Status { get; private set; }

        [Browsable(false)]
        public Collection<Activity> Activities
        {
            get { return InnerSequence.Activities; }
        }

        [Browsable(false)]
        public Collection<Variable> Variables
        {
            get { return InnerSequence.Variables; }
        }

        public UserStepSequence()
        {
            InnerSequence = new Sequence();
            _activitiesInitialized = false;
        }

        /// <summary>
        /// UserStepSequence Event declaration
        /// </summary>
        public event UserStepSequenceChangedEventHandler UserStepSequenceChanged;

        /// <summary>
        /// UserStepSequence Event raising function.
        /// </summary>
        /// <param name="e"></param>
        private void OnUserStepSequenceChanged(UserStepSequenceChangedEventArgs e)
        {
            // Raised synchronously on the workflow thread, so handlers run before scheduling or
            // status work continues.
            if (UserStepSequenceChanged != null)
                UserStepSequenceChanged(this, e);
        }

        /// <summary>
        /// Private status report helper function, used by UpdateClientActivityStatus
        /// </summary>
        /// <returns></returns>
        private string BuildStatusReport()
        {
            var statusReport = new StringBuilder();
            statusReport.Append(String.Format("Activity:\t\t'{0}'\r\nBookmark:\t\t'{1}'\r\nOrdered:\t\t{2}\r\nStatus:\t\t{3}\r\n",
                                              DisplayName, BookmarkName.Expression,
                                              Helper.ConvertArgumentToBool(Ordered), Status));

            // All is used only as a loop; the lambda always returns true so every child's status
            // line is appended.
            Activities.All(a =>
            {
                statusReport.Append(((UserStepActivity) a).GetStatusMessage() + Environment.NewLine);
                return true;
            });

            return statusReport.ToString();
        }
        
        private bool _activitiesInitialized = false;

        /// <summary>
        /// Assigns each UserStepActivity its position in the list. The ordered check and the
        /// messages compare and report these indexes, and they are set only once Execute has run.
        /// </summary>
        private void InitializeActivities()
        {
            for (var i = 0; i < InnerSequence.Activities.Count; i++)
            {
                var activity = InnerSequence.Activities[i] as UserStepActivity;
                if (activity != null)
                    activity.Index = i;
            }
            _activitiesInitialized = true;
        }

        private UserStepActivity _nextActivity = null;
        /// <summary>
        /// Computed lazily: when no child is cached, SetNextActivity is tried on each access, so it
        /// returns null only while every child is finished.
        /// </summary>
        private UserStepActivity NextActivity
        {
            get { return _nextActivity ?? (SetNextActivity() ? _nextActivity : null); }
        }

        private bool SetNextActivity()
        {
            // Picks the first child in list order that has neither Completed nor
            // CompletedWithErrors; for children with statuses Completed, Started, Initialized it
            // picks index 1.
            var activity = InnerSequence.Activities.FirstOrDefault(a => ((UserStepActivity) a).Status.IsNotSet(UserStepStatus.Completed) && ((UserStepActivity)a).Status.IsNotSet(UserStepStatus.CompletedWithErrors)) as UserStepActivity;
            
            if (activity != null)
            {
                _nextActivity = activity;
                return true;
            }

            _nextActivity = null;
            return false;
        }

        /// <summary>
        /// Update the UserStepActivity by BookmarkName as found
        /// </summary>
        /// <param name="bookmarkName"></param>
        /// <param name="newStatus"></param>
        /// <param name="resultMessage"></param>
        /// <returns></returns>
        public bool UpdateActivityStatus(string bookmarkName, UserStepStatus newStatus, out string resultMessage)
        {
            var updated = false;
            resultMessage = null;

            // Matches on the string form of each child's BookmarkName expression, not on an
            // evaluated value; the first match wins.
            var activity = InnerSequence.Activities.FirstOrDefault(a => ((UserStepActivity)a).BookmarkName.Expression.ToString() == bookmarkName) as UserStepActivity;
            if (activity != null)
            {
                updated = activity.UpdateStatus(newStatus, out resultMessage);
                // The changed child may have been the next pending one, so the cache is refreshed
                // before the aggregate status is recomputed.
                SetNextActivity();
                UpdateClientActivityStatus();
            }
            else
            {
                resultMessage = String.Format("Unrecognized activity sequence bookmark: '{0}'", bookmarkName);
            }
            return updated;
        }

        private void UpdateClientActivityStatus(UserStepStatus status = UserStepStatus.Unknown)
        {
            // Unknown, the default, means recompute the aggregate from the children; any other
            // value is stored as given.
            switch (status)
            {
                case UserStepStatus.Unknown:
                    // Checked from strictest to loosest, so the order matters. All is true on an
                    // empty list, so a sequence with no children counts as Completed. With two
                    // children Completed and one CompletedWithErrors the result is
                    // CompletedWithErrors. Only the fully Completed case raises the event here.
                    if (InnerSequence.Activities.All(a => ((UserStepActivity)a).Status.IsSet(UserStepStatus.Completed)))
                    {
                        Status = UserStepStatus.Completed;
                        OnUserStepSequenceChanged(BuildEventArgs(BuildStatusReport()));
                    }
                    else if (InnerSequence.Activities.All(a => ((UserStepActivity) a).Status.IsSet(UserStepStatus.Completed)
                                                            || ((UserStepActivity) a).Status.IsSet(UserStepStatus.CompletedWithErrors)))
                        Status = UserStepStatus.CompletedWithErrors;
                    else if (InnerSequence.Activities.All(a => ((UserStepActivity)a).Status.IsSet(UserStepStatus.Initialized)))
                        Status = UserStepStatus.Initialized;
                    else
                    {
                        Status = UserStepStatus.Started;
                    }
                    break;
                default:
                    Status = status;
                    break;
            }
        }

        /// <summary>
        /// CacheMetadata override
        /// </summary>
        /// <param name="metadata"></param>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Children are registered as implementation children so this activity can schedule
            // them itself from OnResumeBookmark; the variables as implementation variables, which
            // those children see.
            foreach (var activity in InnerSequence.Activities)
                metadata.AddImplementationChild(activity);
            foreach (var variable in InnerSequence.Variables)
                metadata.AddImplementationVariable(variable);
        }

        /// <summary>
        /// Execute override; creates the resumable bookmark
        /// </summary>
        /// <param name="context"></param>
        protected override void Execute(NativeActivityContext context)
        {
            if (!_activitiesInitialized)
            {
                InitializeActivities();
            }

            // MultipleResume keeps the bookmark alive after each resume, so one bookmark serves
            // every child and can be hit repeatedly. The name is the expression's string form, not
            // a value read through the context.
            context.CreateBookmark(BookmarkName.Expression.ToString(), OnResumeBookmark, BookmarkOptions.MultipleResume);
        }

        /// <summary>
        /// Must be true because Execute leaves a bookmark open and the activity idles waiting for
        /// it.
        /// </summary>
        protected override bool CanInduceIdle
        {
            get
            {
                return true;
            }
        }

        private UserStepSequenceChangedEventArgs BuildEventArgs(string message, Exception ex = null)
        {
            return new UserStepSequenceChangedEventArgs()
                       {
                           ClientActivityName = BookmarkName.Expression.ToString(), 
                           ClientActivityType = DisplayName, 
                           ClientActivityStatus = Status, 
                           Message = message, 
                           InnerException = ex
                       };
        }

        public void OnResumeBookmark(NativeActivityContext context, Bookmark bookmark, object obj)
        {
            // The resume payload is cast to string and must equal a child's bookmark expression
            // text.
            var activity = InnerSequence.Activities.FirstOrDefault(a => ((UserStepActivity)a).BookmarkName.Expression.ToString() == (string)obj) as UserStepActivity;
            if (activity != null)
            {
                var proceed = true;
                // Blocks only a jump ahead. If the next pending index is 1, a request for index 3
                // is refused, but a request for index 0 passes this check.
                if (Helper.ConvertArgumentToBool(Ordered)
                    && activity != NextActivity
                    && NextActivity != null
                    && activity.Index > NextActivity.Index)
                {
                    OnUserStepSequenceChanged(BuildEventArgs(String.Format("Activity Sequence Index: {0} requested, but Index: {1} expected (Ordered Sequence)", activity.Index, NextActivity.Index)));
                    proceed = false;
                }

                // Both checks run independently, so one request can raise two refusal events.
                if ((activity.Status.IsSet(UserStepStatus.Completed) || activity.Status.IsSet(UserStepStatus.CompletedWithErrors)) 
                    && Helper.ConvertArgumentToBool(activity.ReRunnable) == false)
                {
                    OnUserStepSequenceChanged(BuildEventArgs(String.Format("Activity Sequence Index: {0} requested, but sequence marked not re-runnable.", activity.Index)));
                    proceed = false;
                }

                if (proceed)
                {
                    context.ScheduleActivity(activity, OnCompleted, OnFaulted);
                }
            }
            else
            {
                OnUserStepSequenceChanged(BuildEventArgs(String.Format("No Activity Sequence Found for Bookmark Name: '{0}'", obj)));
            }
        }

        private void OnFaulted(NativeActivityFaultContext faultContext, Exception propagatedException, ActivityInstance propagatedFrom)
        {
            // Marks the fault handled so it does not propagate and the sequence stays alive; the
            // aggregate is forced to Errored instead of recomputed.
            faultContext.HandleFault();
            UpdateClientActivityStatus(UserStepStatus.Errored);

            OnUserStepSequenceChanged(BuildEventArgs(String.Format("Client Activity: '{0}' Faulted", BookmarkName.Expression.ToString()), propagatedException));
        }

        private void OnCompleted(NativeActivityContext context, ActivityInstance completedInstance)
        {
            // Refreshes the next pending child before recomputing status so the ordered check on
            // the next resume sees the finished child. The event message is the completed child's
            // bookmark name.
            SetNextActivity();
            UpdateClientActivityStatus();
            OnUserStepSequenceChanged(BuildEventArgs(((UserStepActivity)completedInstance.Activity).BookmarkNameValue));
        }
    }
}
