/*
 * Loads the window's markup, then binds it to the given view model.
 */
using Shell.ViewModels;
using System.Windows;

namespace Shell.Views
{
    public partial class ShellView : Window
    {
        public ShellView(ShellViewModel viewModel)
        {
            InitializeComponent();
            // Runs after InitializeComponent, so the elements built from markup inherit this
            // context.
            DataContext = viewModel;
        }
    }
}
