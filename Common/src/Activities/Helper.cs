namespace Common.Activities
{
    using System;
    using System.Activities;

    /// <summary>
    /// Helpers of the user step activities
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Reads the value an argument was given in the workflow's definition, outside any
        /// activity context; an argument not set reads false.
        /// </summary>
        /// <param name="argument"></param>
        /// <returns></returns>
        public static bool ConvertArgumentToBool(InArgument<bool> argument)
        {
            bool value;
            return argument != null && Boolean.TryParse(argument.Expression.ToString(), out value) && value;
        }

        /// <summary>
        /// True when every bit of the flag is set in the status.
        /// </summary>
        public static bool IsSet(this UserStepStatus status, UserStepStatus flag)
        {
            return (status & flag) == flag;
        }

        /// <summary>
        /// True when some bit of the flag is missing from the status.
        /// </summary>
        public static bool IsNotSet(this UserStepStatus status, UserStepStatus flag)
        {
            return !status.IsSet(flag);
        }
    }
}
