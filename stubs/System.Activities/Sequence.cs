// Stand-in for System.Activities.Statements.Sequence: only the collections this project calls.
namespace System.Activities.Statements
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// An ordered list of activities with their variables.
    /// </summary>
    public sealed class Sequence : Activity
    {
        public Sequence()
        {
            Activities = new Collection<Activity>();
            Variables = new Collection<Variable>();
        }

        public Collection<Activity> Activities { get; private set; }

        public Collection<Variable> Variables { get; private set; }
    }
}
