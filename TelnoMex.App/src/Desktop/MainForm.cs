/*
 * The main window hosts the web UI in one WebView2 and keeps a small second view for printing.
 * InitAsync runs on Load and builds both views on one shared environment. It then configures the
 * main view, keeps navigation within the app's base URL, and routes page messages to a Bridge.
 * SingleInstance uses a named system event so that a later launch brings this window forward.
 * Crash appends an exception to a daily log and shows it to the user.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TelnoMex.Core.Data;

namespace TelnoMex.App.Desktop;

public sealed class MainForm : Form
{
    private readonly string _url;
    private Bridge? _bridge;

    private readonly WebView2 _view = new() { Dock = DockStyle.Fill };
    // Tiny view kept behind the main one, used only for printing.
    private readonly WebView2 _printView = new()
    {
        Size = new Size(8, 8),
        Location = new Point(0, 0),
        TabStop = false
    };

    public MainForm(string url)
    {
        _url = url;
        Text = "PelraVia";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        MinimumSize = new Size(1024, 640);
        Size = new Size(1366, 800);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(15, 23, 42);

        // The print view is added first and the main view is then brought to the front, which
        // leaves the 8×8 print view hidden underneath it.
        Controls.Add(_printView);
        Controls.Add(_view);
        _view.BringToFront();

        // WebView2 setup needs the window handle, so it runs on Load rather than in the
        // constructor.
        Load += async (_, _) => await InitAsync();

        // Another launch of the EXE signals us instead of opening a second window.
        SingleInstance.Listen(this);
    }

    private async Task InitAsync()
    {
        try
        {
            // Both views share this user-data folder under local application data.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TelnoMex", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, userData,
                new CoreWebView2EnvironmentOptions("--disable-features=msSmartScreenProtection"));

            // The print view is initialised on the same environment, so it shares the main view's
            // browser process and profile.
            await _view.EnsureCoreWebView2Async(env);
            await _printView.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (MessageBox.Show(this,
                    "PelraVia needs the Microsoft Edge WebView2 Runtime, which is missing on this PC.\n\n" +
                    "Click OK to open the download page (choose 'Evergreen Bootstrapper'), install it, " +
                    "then start PelraVia again.",
                    "WebView2 Runtime required", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
            {
                OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/#download-section");
            }
            // The window closes whether or not the user chose to open the download page.
            Close();
            return;
        }

        var core = _view.CoreWebView2;
        // DevTools and browser shortcut keys are on only under a debugger or when the environment
        // variable equals "1".
        var debug = Debugger.IsAttached || Environment.GetEnvironmentVariable("PRIRINO_DEVTOOLS") == "1";
        core.Settings.AreDevToolsEnabled = debug;
        core.Settings.AreBrowserAcceleratorKeysEnabled = debug;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.DocumentTitleChanged += (_, _) =>
            Text = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "PelraVia" : core.DocumentTitle;

        // Keep the user inside the app: anything that is not ours opens in the real browser.
        core.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
        core.NavigationStarting += (_, e) =>
        {
            // The check is a case-insensitive prefix match on the base URL; about: and data: are
            // also allowed. Any other navigation is cancelled and passed to OpenExternal, which
            // launches it only if its scheme is accepted.
            if (!e.Uri.StartsWith(_url, StringComparison.OrdinalIgnoreCase)
                && !e.Uri.StartsWith("about:") && !e.Uri.StartsWith("data:"))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);
            }
        };

        _printView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
        _printView.CoreWebView2.Settings.IsScriptEnabled = true;

        // The bridge is created only after both cores exist, because its print methods use the
        // print view's core directly.
        _bridge = new Bridge(this, _view, _printView);
        core.WebMessageReceived += async (_, e) => await _bridge.HandleAsync(e.WebMessageAsJson);

        // Navigation starts last, so the page cannot post a message before the handler is
        // attached.
        core.Navigate(_url);
    }

    /// <summary>Bring this window forward when the user opens the EXE again.</summary>
    public void BringToFrontFromOtherInstance()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
        Show();
        Activate();
        // Setting TopMost on and then off raises the window above others without leaving it pinned
        // on top.
        TopMost = true;
        TopMost = false;
    }

    public static void OpenExternal(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // Only http, https, mailto and tel prefixes are launched, and they are compared
        // case-sensitively. Anything else returns without doing anything.
        if (!url.StartsWith("https://") && !url.StartsWith("http://") && !url.StartsWith("mailto:")
            && !url.StartsWith("tel:") && !url.StartsWith("https://wa.me")) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}

/// <summary>Only one copy runs — a second launch tells the first to pop forward.</summary>
public static class SingleInstance
{
    /// <summary>
    /// The Global\ prefix makes the event visible across user sessions.
    /// </summary>
    const string EventName = @"Global\TelnoMex.Activate";

    /// <summary>
    /// When no instance is listening, OpenExisting throws and the exception is swallowed, so
    /// nothing happens.
    /// </summary>
    public static void SignalExisting()
    {
        try
        {
            using var ev = EventWaitHandle.OpenExisting(EventName);
            ev.Set();
        }
        catch { }
    }

    public static void Listen(MainForm form)
    {
        // AutoReset means each Set releases exactly one WaitOne.
        var ev = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        new Thread(() =>
        {
            while (true)
            {
                ev.WaitOne();
                if (form.IsDisposed) break;
                // BeginInvoke moves the call onto the UI thread. If that fails, for example
                // because the form's handle is gone, the listener loop stops.
                try { form.BeginInvoke(form.BringToFrontFromOtherInstance); }
                catch { break; }
            }
        }) { IsBackground = true, Name = "single-instance" }.Start();
    }
}

public static class Crash
{
    public static void Report(Exception e, string? headline = null)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LogDir);
            var log = Path.Combine(AppPaths.LogDir, $"crash-{DateTime.Now:yyyyMMdd}.log");
            // Each entry gets an ISO 8601 timestamp and is appended to that day's file.
            File.AppendAllText(log, $"{DateTime.Now:O} {headline}\n{e}\n\n");
        }
        catch { }

        // The message box is shown even when writing the log failed.
        MessageBox.Show($"{headline ?? "Something went wrong."}\n\n{e?.Message}\n\nDetails were saved in {AppPaths.LogDir}.",
            "PelraVia", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
