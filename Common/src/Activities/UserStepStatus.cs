namespace Common.Activities
{
    using System;

    /// <summary>
    /// Bit flags that can be combined; Unknown is zero, meaning no flag set.
    /// </summary>
    [Flags]
    public enum UserStepStatus
    {
        Unknown,
        Initialized = 1,
        Started = 2,
        Errored = 4,
        Suspended = 8,
        Completed = 16,
        CompletedWithErrors = 32,
    }
}
