/*
 * Exercises UserStepSequence as a host would, through WorkflowApplication, which runs
 * synchronously, so each resume's events have been raised by the time it returns. Start builds a
 * fresh sequence and application and runs it to its bookmark, so one test can restart several
 * times. Resume then feeds a step name into that bookmark and returns the messages raised
 * meanwhile. The assertions pin down the exact refusal texts, the step and sequence statuses, and
 * the report emitted when the last step completes.
 */
namespace Common.Tests
{
    using System;
    using System.Activities;
    using System.Collections.Generic;
    using System.Linq;
    using Common.Activities;
    using Xunit;

    /// <summary>
    /// Runs UserStepSequence in WorkflowApplication and resumes its bookmark with step names, as a
    /// host does.
    /// </summary>
    public class UserStepSequenceTests
    {
        private const string SequenceName = "Checkout";

        /// <summary>
        /// Shared by every Start of a test, since Start never clears it; Resume does.
        /// </summary>
        private readonly List<UserStepSequenceChangedEventArgs> _events = new List<UserStepSequenceChangedEventArgs>();

        private UserStepSequence _sequence;

        private WorkflowApplication _application;

        private void Start(bool ordered, params UserStepActivity[] steps)
        {
            _sequence = new UserStepSequence { BookmarkName = SequenceName, Ordered = ordered };
            foreach (var step in steps)
                _sequence.Activities.Add(step);
            _sequence.UserStepSequenceChanged += (sender, e) => _events.Add(e);
            _application = new WorkflowApplication(_sequence);
            _application.Run();
        }

        /// <summary>
        /// A name ending in '*' is a re-runnable step.
        /// </summary>
        private void Start(bool ordered, params string[] names)
        {
            // The bool converts implicitly to an InArgument whose literal text
            // Helper.ConvertArgumentToBool later parses: "Pay*" gives step "Pay" with ReRunnable
            // true.
            Start(ordered, names.Select(n => new UserStepActivity { BookmarkName = n.TrimEnd('*'), ReRunnable = n.EndsWith("*") }).ToArray());
        }

        private string Resume(string name)
        {
            // Clearing first confines the returned text to this one resume; messages are joined
            // with "\n" in the order raised.
            _events.Clear();
            _application.ResumeBookmark(SequenceName, name);
            return String.Join("\n", _events.Select(e => e.Message));
        }

        [Fact]
        public void OrderedSequenceRefusesALaterStepThenCompletesInOrder()
        {
            Start(true, "Order", "Pay");

            // Pay is index 1 while index 0 is still due, so it is refused and reported instead of
            // run.
            Assert.Equal("Activity Sequence Index: 1 requested, but Index: 0 expected (Ordered Sequence)", Resume("Pay"));
            Assert.Equal("Order", Resume("Order"));
            Assert.Equal(UserStepStatus.Started, _sequence.Status);

            // Pay completes the last step, so two events arise: the sequence's report first, then
            // the step's own message.
            Resume("Pay");
            Assert.Equal(UserStepStatus.Completed, _sequence.Status);
            var report = _events[0];
            Assert.Equal(UserStepStatus.Completed, report.ClientActivityStatus);
            Assert.Equal(SequenceName, report.ClientActivityName);
            Assert.Contains("Ordered:\t\tTrue", report.Message);
            Assert.Contains("'Order'\tStatus:\tCompleted", report.Message);
            Assert.Contains("'Pay'\tStatus:\tCompleted", report.Message);
            Assert.Equal("Pay", _events[1].Message);

            Start(true, "Order", "Pay*", "Ship*");
            string message;
            // Refused, because Order has not completed yet, so Pay stays uncompleted.
            Resume("Pay");
            _sequence.UpdateActivityStatus("Ship", UserStepStatus.Completed, out message);
            _sequence.UpdateActivityStatus("Order", UserStepStatus.Completed, out message);
            // Statuses set through UpdateActivityStatus count toward order, so Pay now runs;
            // EndsWith allows another message ahead of "Pay".
            Assert.EndsWith("\nPay", Resume("Pay"));
            Assert.EndsWith("\nShip", Resume("Ship"));
        }

        [Fact]
        public void CompletedStepIsRefusedUnlessReRunnable()
        {
            Start(false, "A");
            Resume("A");
            Assert.Equal(UserStepStatus.Completed, _sequence.Status);
            // Without '*' a completed step is refused, even in an unordered sequence.
            Assert.Equal("Activity Sequence Index: 0 requested, but sequence marked not re-runnable.", Resume("A"));

            Start(true, "Order", "Pay*", "Ship");
            Resume("Order");
            Resume("Pay");
            Assert.Equal("Activity Sequence Index: 0 requested, but sequence marked not re-runnable.", Resume("Order"));
            // Pay, marked re-runnable, runs again after completing.
            Assert.Equal("Pay", Resume("Pay"));

            Start(true, "B");
            string message;
            _sequence.UpdateActivityStatus("B", UserStepStatus.Completed, out message);
            // A Completed status set by hand also makes the step refuse to run.
            Assert.Equal("Activity Sequence Index: 0 requested, but sequence marked not re-runnable.", Resume("B"));
        }

        [Fact]
        public void UnknownStepNameIsReported()
        {
            Start(false, "A");
            Assert.Equal("No Activity Sequence Found for Bookmark Name: 'Nope'", Resume("Nope"));

            string message;
            // Unknown names give different texts on the resume path and the update path;
            // UpdateActivityStatus returns false.
            Assert.False(_sequence.UpdateActivityStatus("Nope", UserStepStatus.Completed, out message));
            Assert.Equal("Unrecognized activity sequence bookmark: 'Nope'", message);
        }

        [Fact]
        public void UpdateActivityStatusChangesTheStepAndTheSequenceStatus()
        {
            Start(false, "A", "B");
            string message;

            Assert.True(_sequence.UpdateActivityStatus("A", UserStepStatus.Suspended, out message));
            // Initialized is the status every UserStepActivity starts with.
            Assert.Equal("Activity 'A' status changed from Initialized to Suspended", message);
            Assert.Equal(UserStepStatus.Started, _sequence.Status);

            // UpdateStatus returns false and leaves the status unchanged when the step already has
            // it.
            Assert.False(_sequence.UpdateActivityStatus("A", UserStepStatus.Suspended, out message));
            Assert.Equal("Activity 'A' already has status Suspended", message);

            _sequence.UpdateActivityStatus("A", UserStepStatus.CompletedWithErrors, out message);
            Resume("B");
            Assert.Equal(UserStepStatus.CompletedWithErrors, _sequence.Status);
            // Exactly one event is raised here, and it carries the worst step status, not
            // Completed.
            Assert.Equal(UserStepStatus.CompletedWithErrors, _events.Single().ClientActivityStatus);
        }

        [Fact]
        public void FaultedStepLeavesTheSequenceErrored()
        {
            Start(false, new FailingStep { BookmarkName = "A" });

            // The resume returns normally, so the fault was handled; an unhandled one would be
            // rethrown out of ResumeBookmark.
            Assert.Equal("Client Activity: 'Checkout' Faulted", Resume("A"));
            Assert.Equal(UserStepStatus.Errored, _sequence.Status);
            Assert.Equal("step failed", _events.Single().InnerException.Message);
        }

        private class FailingStep : UserStepActivity
        {
            /// <summary>
            /// Throwing before the base Execute sets Completed leaves the step uncompleted when its
            /// fault reaches the sequence.
            /// </summary>
            protected override void Execute(NativeActivityContext context)
            {
                throw new InvalidOperationException("step failed");
            }
        }
    }
}
