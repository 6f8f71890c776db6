namespace UserStepHost
{
    using System;
    using System.Activities;
    using System.Linq;
    using Common.Activities;

    /// <summary>
    /// Example host: runs a UserStepSequence of the steps named on the command line and feeds it
    /// standard input, a line at a time.
    /// </summary>
    public static class Program
    {
        private const string SequenceName = "Checkout";

        /// <summary>
        /// Arguments: ordered or unordered, then the step names; a name ending in '*' is re-runnable.
        /// A line "STEP" resumes that step; a line "STEP STATUS" sets its status.
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            var sequence = new UserStepSequence
            {
                DisplayName = SequenceName,
                BookmarkName = SequenceName,
                Ordered = args[0] == "ordered"
            };
            foreach (var name in args.Skip(1))
                sequence.Activities.Add(new UserStepActivity { BookmarkName = name.TrimEnd('*'), ReRunnable = name.EndsWith("*") });
            sequence.UserStepSequenceChanged += (sender, e) => Console.WriteLine(String.Format("{0}: {1}", e.ClientActivityStatus, e.Message));

            var application = new WorkflowApplication(sequence);
            application.Run();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 1)
                {
                    application.ResumeBookmark(SequenceName, parts[0]);
                }
                else if (parts.Length == 2)
                {
                    string resultMessage;
                    sequence.UpdateActivityStatus(parts[0], (UserStepStatus) Enum.Parse(typeof(UserStepStatus), parts[1]), out resultMessage);
                    Console.WriteLine(String.Format("{0} (sequence: {1})", resultMessage, sequence.Status));
                }
            }
        }
    }
}
