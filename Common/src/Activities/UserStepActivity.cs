namespace Common.Activities
{
    using System;
    using System.Activities;
    using System.ComponentModel;

    /// <summary>
    /// One step of a UserStepSequence: the user's action, which has happened when the sequence
    /// resumes it by name, so running it marks it Completed.
    /// </summary>
    public class UserStepActivity : NativeActivity
    {
        [RequiredArgument]
        public InArgument<string> BookmarkName { get; set; }

        /// <summary>
        /// A step not set re-runnable is refused once it is completed.
        /// </summary>
        public InArgument<bool> ReRunnable { get; set; }

        [Browsable(false)]
        public int Index { get; set; }

        [Browsable(false)]
        public UserStepStatus Status { get; private set; }

        [Browsable(false)]
        public string BookmarkNameValue
        {
            get { return BookmarkName.Expression.ToString(); }
        }

        public UserStepActivity()
        {
            Status = UserStepStatus.Initialized;
        }

        /// <summary>
        /// The step's line in the sequence's status report.
        /// </summary>
        /// <returns></returns>
        public string GetStatusMessage()
        {
            return String.Format("Index:\t\t{0}\tBookmark:\t'{1}'\tStatus:\t{2}", Index, BookmarkNameValue, Status);
        }

        /// <summary>
        /// Sets the step's status; false when the step already has it.
        /// </summary>
        /// <param name="newStatus"></param>
        /// <param name="resultMessage"></param>
        /// <returns></returns>
        public bool UpdateStatus(UserStepStatus newStatus, out string resultMessage)
        {
            if (Status == newStatus)
            {
                resultMessage = String.Format("Activity '{0}' already has status {1}", BookmarkNameValue, Status);
                return false;
            }

            resultMessage = String.Format("Activity '{0}' status changed from {1} to {2}", BookmarkNameValue, Status, newStatus);
            Status = newStatus;
            return true;
        }

        /// <summary>
        /// Execute override; the step has run
        /// </summary>
        /// <param name="context"></param>
        protected override void Execute(NativeActivityContext context)
        {
            Status = UserStepStatus.Completed;
        }
    }
}
