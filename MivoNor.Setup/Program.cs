namespace MivoNor.Setup;

static class Program
{
    /// <summary>
    /// The payload zip and the logo are resources embedded in this executable by the build.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var assembly = typeof(Program).Assembly;
        using var payload = assembly.GetManifestResourceStream("payload.zip")!;
        using var logo = assembly.GetManifestResourceStream("gc.ico");
        Application.Run(new SetupForm(payload, logo));
    }
}
