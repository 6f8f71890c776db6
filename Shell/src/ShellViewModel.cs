namespace Shell.ViewModels
{
    /// <summary>
    /// The view model ShellView binds to; its markup binds nothing yet.
    /// </summary>
    public class ShellViewModel
    {
    }
}
