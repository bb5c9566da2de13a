/*
 * Drives the setup form by reflection over the payload.zip and gc.ico resources embedded in the
 * setup assembly, or over a zip built in memory. Open creates and shows the form, and Choose,
 * Directory and Install reach its private controls, so each test sets a choice and a folder before
 * installing. Message boxes are closed through Ui.WatchDialogs and their texts checked. Every test
 * uses a unique temp path that Dispose removes, whether it ended as a file or a folder.
 */
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace MivoNor.Tests;

/// <summary>
/// A real SetupForm over the payload that the build embeds in MivoNor.Setup.exe.
/// </summary>
public sealed class SetupTests : IDisposable
{
    private static readonly Assembly SetupAssembly = Type.GetType("MivoNor.Setup.SetupForm, MivoNor.Setup")!.Assembly;
    /// <summary>
    /// The path is not created here, so a test can make it either a file or a folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "mivonor-setup-" + Guid.NewGuid().ToString("N"));
    private Form? _form;

    public SetupTests() => Ui.Init();

    private Form Open(Stream? payload = null)
    {
        // Without a payload argument, the embedded zip is used; the icon always comes from the
        // assembly.
        _form = (Form)Activator.CreateInstance(SetupAssembly.GetType("MivoNor.Setup.SetupForm")!,
            payload ?? SetupAssembly.GetManifestResourceStream("payload.zip")!, SetupAssembly.GetManifestResourceStream("gc.ico"))!;
        _form.Show();
        return _form;
    }

    /// <summary>
    /// In these tests, index 1 installs the Client and index 2 the FrontDesk, while the default
    /// names the Server folder.
    /// </summary>
    private void Choose(int index) => Ui.Field<RadioButton[]>(_form!, "_choiceButtons")[index].Checked = true;

    private TextBox Directory => Ui.Field<TextBox>(_form!, "_directory");

    private void Install() => Ui.Field<Button>(_form!, "_installButton").PerformClick();

    [Fact]
    public void Default_folder_follows_the_choice_until_the_user_types_one()
    {
        Open();
        Assert.EndsWith("MivoNor Server", Directory.Text);
        Choose(2);
        Assert.EndsWith("MivoNor FrontDesk", Directory.Text);
        // Once a folder is typed, changing the choice no longer replaces it.
        Directory.Text = _folder;
        Choose(1);
        Assert.Equal(_folder, Directory.Text);
    }

    [Fact]
    public void Install_unpacks_the_chosen_program_with_progress()
    {
        Open();
        Choose(1);
        Directory.Text = _folder;
        // Unchecked so that the installed program is not started.
        Ui.Field<CheckBox>(_form!, "_launchAfterInstall").Checked = false;
        int progressAtEnd = -1;
        // Read when the success box opens, which gives the bar's final value.
        using var dialogs = Ui.WatchDialogs(box => { progressAtEnd = Ui.Field<ProgressBar>(_form!, "_progressBar").Value; box.Close(); });
        Install();
        // The form disposes itself after a successful install; the longer timeout allows for
        // unpacking.
        Ui.PumpUntil(() => _form!.IsDisposed, 30000);
        Assert.True(dialogs.Saw("MivoNor Client was installed successfully."));
        Assert.Equal(100, progressAtEnd);
        Assert.True(File.Exists(Path.Combine(_folder, "MivoNor.Client.exe")));
        // Only the chosen program's files arrive, including non-.exe ones.
        Assert.True(File.Exists(Path.Combine(_folder, "libuser32.so")));
        Assert.False(File.Exists(Path.Combine(_folder, "MivoNor.FrontDesk.exe")));
    }

    [Fact]
    public void Empty_folder_file_folder_and_missing_program_are_refused()
    {
        var zip = new MemoryStream();
        // The zip holds only a Client/Files entry, so the default choice finds none of its files.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            using (var writer = new StreamWriter(archive.CreateEntry("Client/Files/readme.txt").Open())) writer.Write("client");
        Open(zip);
        using var dialogs = Ui.WatchDialogs(box => box.Close());
        // A folder of only spaces counts as empty.
        Directory.Text = "  ";
        Install();
        Ui.PumpUntil(() => dialogs.Saw("Choose an installation folder."));
        File.WriteAllText(_folder, "not a folder");
        Directory.Text = _folder;
        Install();
        Ui.PumpUntil(() => dialogs.Saw("The installation location points to a file."));
        // With the file gone, the folder checks pass and the payload check refuses instead.
        File.Delete(_folder);
        Install();
        Ui.PumpUntil(() => dialogs.Saw("The setup file does not contain the selected application's files."));
        // A refusal leaves the form open for another try.
        Assert.False(_form!.IsDisposed);
    }

    [Fact]
    public void Desktop_runtime_is_found_only_through_the_dotnet_host()
    {
        var check = SetupAssembly.GetType("MivoNor.Setup.SetupForm")!.GetMethod("HasNet9DesktopRuntime", BindingFlags.NonPublic | BindingFlags.Static)!;
        string working = Environment.CurrentDirectory;
        // The result depends on dotnet/dotnet.exe under the current directory: true in the run
        // folder, false in the empty temp folder.
        Assert.True(File.Exists(Path.Combine("dotnet", "dotnet.exe")));
        Assert.True((bool)check.Invoke(null, null)!);
        System.IO.Directory.CreateDirectory(_folder);
        Environment.CurrentDirectory = _folder;
        // The current directory belongs to the whole process, so it is restored in finally.
        try { Assert.False((bool)check.Invoke(null, null)!); }
        finally { Environment.CurrentDirectory = working; }
    }

    public void Dispose()
    {
        // The temp path may end as a file or a folder, so both cases are removed.
        if (_form is { IsDisposed: false }) _form.Dispose();
        if (File.Exists(_folder)) File.Delete(_folder);
        if (System.IO.Directory.Exists(_folder)) System.IO.Directory.Delete(_folder, true);
    }
}
