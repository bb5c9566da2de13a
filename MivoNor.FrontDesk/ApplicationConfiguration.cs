namespace MivoNor.FrontDesk;

/// <summary>
/// What the .NET Windows Forms SDK generates for Program; net48 has none.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
