/*
 * Contract for objects that attach themselves to a given WPF element.
 */
namespace Common.CommandHelper
{
    using System.Windows;

    public interface ICommandTrigger
    {
        void Initialize(FrameworkElement source);
    }
}
