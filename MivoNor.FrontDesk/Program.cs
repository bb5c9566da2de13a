/*
 * Starts the front desk form only if no other process in this login session holds the named mutex,
 * and otherwise exits at once.
 */
namespace MivoNor.FrontDesk;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Single-instance enforcement
        using var mutex = new Mutex(true, "Local\\MivoNor.FrontDesk.6.2", out bool createdNew);

        if (!createdNew)
        {
            // Another instance is already running
            return;
        }

        ApplicationConfiguration.Initialize();
        // Run blocks until the form closes, so the using-scoped mutex stays held while the app
        // runs.
        Application.Run(new FrontDeskForm());
    }
}
