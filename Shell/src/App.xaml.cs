namespace Shell
{
    using System.Windows;
    using Shell.ViewModels;
    using Shell.Views;

    /// <summary>
    /// The application definition; its startup opens the shell window.
    /// </summary>
    public partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            new ShellView(new ShellViewModel()).Show();
        }
    }
}
