using MivoNor.Client.Forms;
using MivoNor.Client.Protocol;
using MivoNor.Client.Settings;

namespace MivoNor.Client;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        SplashForm.ShowBrief();
        var config = AppConfig.Load();
        var timer = new TimerForm(config);
        using var session = new ClientSession(config, timer, new Dispatcher());
        session.Start();
        Application.Run(timer);
    }
}
