namespace DalsaBex.App;

// No .NET 6+ esta classe é gerada pelo compilador; no net48 fazemos o mesmo à mão.
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before the first form is created; WinForms throws otherwise.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
