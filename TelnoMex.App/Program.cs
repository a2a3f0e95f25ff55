using TelnoMex.App.Web;
using TelnoMex.Core.Data;
#if DESKTOP
using TelnoMex.App.Desktop;
#endif

namespace TelnoMex.App;

public static class Program
{
#if DESKTOP
    [STAThread]
#endif
    public static void Main(string[] args)
    {
        var env = new AppConfig();
        env.ApplyEnvironment();
#if DESKTOP
        if (!env.Hosted) { RunDesktop(args); return; }
#endif
        // Hosted, or the server-only build: the API alone, on the address --urls gives.
        var app = AppServer.Build(args);
        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Listening on " + string.Join(", ", app.Urls)));
        app.Run();
    }

#if DESKTOP
    /// <summary>The Windows program: one copy per PC, the server on a free loopback port, the window on top.</summary>
    static void RunDesktop(string[] args)
    {
        using var single = new Mutex(true, @"Global\TelnoMex.Desktop", out var first);
        if (!first) { SingleInstance.SignalExisting(); return; }

        Application.ThreadException += (_, e) => Crash.Report(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Crash.Report((Exception)e.ExceptionObject, "TelnoMex has to close.");

        var app = AppServer.Build(args);
        app.Urls.Clear();
        app.Urls.Add("http://127.0.0.1:0");
        app.Start();
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(app.Urls.First()));
        app.StopAsync().GetAwaiter().GetResult();
    }
#endif
}
