using System.Reflection;
using Xunit;

// The forms share one UI thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivoNor.Tests;

/// <summary>
/// Pumps the test thread's message loop and answers the dialogs that the code under test opens.
/// </summary>
internal static class Ui
{
    static Ui()
    {
        // Settings files go to a folder of the test run, not the user's.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "mivonor-tests-" + Environment.ProcessId));
    }

    public static void Init() { }

    public static void PumpUntil(Func<bool> condition, int timeoutMs = 8000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for the condition.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void Pump(int ms) { var end = DateTime.UtcNow.AddMilliseconds(ms); while (DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); } }

    /// <summary>
    /// Until disposed, each dialog that opens (a form other than those open now) is handed to
    /// answer once; its texts, private string fields included (a MessageBox's text), are recorded.
    /// </summary>
    public static DialogWatch WatchDialogs(Action<Form> answer) => new(answer);

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    public static void SetField(object target, string name, object? value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    public static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, args);

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    internal sealed class DialogWatch : IDisposable
    {
        private readonly HashSet<Form> _known;
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        public List<string> Texts { get; } = [];

        public DialogWatch(Action<Form> answer)
        {
            _known = [.. Application.OpenForms.Cast<Form>()];
            _timer.Tick += (_, _) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && _known.Add(f)).ToArray())
                {
                    Texts.Add(form.Text);
                    Texts.AddRange(All(form).Select(c => c.Text));
                    Texts.AddRange(form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                        .Where(f => f.FieldType == typeof(string)).Select(f => (string?)f.GetValue(form) ?? ""));
                    // Answered after this tick, so an answer may itself open a dialog.
                    form.BeginInvoke(new Action(() => answer(form)));
                }
            };
            _timer.Start();
        }

        public bool Saw(string text) => Texts.Any(t => t.Contains(text));

        public void Dispose() => _timer.Dispose();
    }
}
