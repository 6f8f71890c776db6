/*
 * Carries one UserStepSequenceChanged notification: its message, the name, type and status it
 * concerns, and the exception behind it when a step faulted.
 */
namespace Common.Activities
{
    using System;

    /// <summary>
    /// Event data of UserStepSequence.UserStepSequenceChanged
    /// </summary>
    public class UserStepSequenceChangedEventArgs : EventArgs
    {
        public string ClientActivityName { get; set; }

        public string ClientActivityType { get; set; }

        public UserStepStatus ClientActivityStatus { get; set; }

        public string Message { get; set; }

        public Exception InnerException { get; set; }
    }
}
