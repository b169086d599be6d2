/*
 * Starts the WinForms app. Any pending mode transition is applied before the main form exists, and
 * the form's async initialization is deferred until the message loop first goes idle.
 */
namespace DalsaBex.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        // Runs before Form1 is built, so files deleted by a mode change are gone before any form
        // code runs.
        ModeTransitionService.VerificarEAplicar();

        using var form = new Form1();

        using var context = new ApplicationContext(form);

        // Cria o handle da janela antes do Run.
        _ = form.Handle;

        EventHandler? inicializar = null;

        inicializar = async (_, _) =>
        {
            // Unsubscribes first so the handler runs only on the first Idle event, even though
            // Idle fires repeatedly.
            Application.Idle -= inicializar;

            await form.InicializarAsync();
        };

        Application.Idle += inicializar;

        Application.Run(context);
    }
}
