/*
 * Answers JSON requests that the hosted page posts, and does the work on the desktop: printing,
 * PDF export, file and folder dialogs, opening URLs or paths, and installing updates. HandleAsync
 * reads each message, picks a handler from its "type" string, and posts back an envelope of {id,
 * ok, data} or {id, ok, error} through the main view. Printing and PDF export both load the given
 * HTML into the separate print view through PrepareAsync. The shared semaphore lets only one job
 * use that view at a time. The update installer also posts progress messages that carry no id.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TelnoMex.App.Web;
using TelnoMex.Core.Data;

namespace TelnoMex.App.Desktop;

/// <summary>Host bridge: the page asks (print, save-as, open, pick-folder …) and we do it on the PC.</summary>
public sealed class Bridge(
    Form form, WebView2 view, WebView2 printView)
{
    // One print/PDF job at a time — serialised so a double-click can't open two print dialogs.
    private readonly SemaphoreSlim _printGate = new(1, 1);

    /// <summary>
    /// Never throws to its caller. Malformed JSON, a missing "type", an unknown type or any handler
    /// failure all become an ok=false reply that carries the exception message.
    /// </summary>
    public async Task HandleAsync(string json)
    {
        // Declared outside the try so the error reply can still echo the id. If parsing fails
        // before the id is read, the reply carries a null id.
        string? id = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var msg = doc.RootElement;
            // The id is taken as text whatever its JSON kind, so a numeric id 7 is echoed back as
            // "7".
            id = msg.TryGetProperty("id", out var i) ? i.ToString() : null;
            // GetProperty throws when "type" is absent, and that exception lands in the catch
            // below.
            var type = msg.GetProperty("type").GetString();

            // Handlers that only act, and dialogs the user cancels, yield null, so the reply's
            // data is null. Zoom example: percent 150 gives a factor of 1.5, percent 50 is clamped
            // to 0.7, and a missing percent gives 1.0.
            object? result = type switch
            {
                "info" => new
                {
                    version = AppServer.Version,
                    dataDir = AppPaths.DataDir,
                    machine = Environment.MachineName,
                    desktop = true
                },
                "printers" => Printers(),
                "print" => await PrintAsync(msg),
                "pdf" => await PdfAsync(msg),
                "saveFile" => SaveFile(msg),
                "openExternal" => Do(() => MainForm.OpenExternal(Str(msg, "url")!)),
                "openPath" => Do(() => OpenPath(Str(msg, "path"))),
                "pickFolder" => PickFolder(Str(msg, "initial")),
                "pickFile" => PickFile(Str(msg, "filter") ?? "Backup files (*.qbk)|*.qbk|All files (*.*)|*.*"),
                "installUpdate" => await InstallUpdateAsync(Str(msg, "url")!, Str(msg, "sha256")),
                "reload" => Do(() => view.CoreWebView2.Reload()),
                "zoom" => Do(() => view.ZoomFactor = Math.Clamp((Num(msg, "percent") ?? 100) / 100.0, 0.7, 1.75)),
                _ => throw new InvalidOperationException($"Unknown request '{type}'.")
            };

            Reply(new { id, ok = true, data = result });
        }
        catch (Exception ex)
        {
            Reply(new { id, ok = false, error = ex.Message });
        }
    }

    private void Reply(object payload) =>
        view.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(payload, Json.Web));

    /// <summary>
    /// A switch expression needs a value from every arm, so void actions run through this helper
    /// and yield null.
    /// </summary>
    private static object? Do(Action a) { a(); return null; }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string, so a number sent here
    /// reads as absent.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Only real JSON numbers count. A value such as "copies":"2" reads as absent, so the caller's
    /// default applies.
    /// </summary>
    private static double? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : null;

    /// <summary>
    /// Only JSON true or false are read. A string such as "true" or a missing property gives the
    /// fallback.
    /// </summary>
    private static bool Bool(JsonElement e, string name, bool fallback = false) =>
        e.TryGetProperty(name, out var p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? p.GetBoolean()
            : fallback;

    /// <summary>
    /// Returns the installed printer names sorted by name, plus the default printer. If the default
    /// lookup fails, it stays null.
    /// </summary>
    private static object Printers()
    {
        var all = PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(p => p).ToList();
        string? def = null;
        try { def = new PrinterSettings().PrinterName; } catch { }
        return new { printers = all, @default = def };
    }

    /// <summary>Loads the document into the print view and builds page settings for it.</summary>
    private async Task<CoreWebView2PrintSettings> PrepareAsync(JsonElement msg)
    {
        // A missing or non-string html ends the job before any file is written.
        var html = Str(msg, "html") ?? throw new ArgumentException("Nothing to print.");
        var dir = Path.Combine(Path.GetTempPath(), "TelnoMex", "print");
        Directory.CreateDirectory(dir);
        // Each job gets a unique GUID file name, so back-to-back jobs never overwrite each other's
        // page.
        var file = Path.Combine(dir, $"job-{Guid.NewGuid():N}.html");
        await File.WriteAllTextAsync(file, html, Encoding.UTF8);

        // Completed by the first NavigationCompleted event. TrySetResult ignores any later events.
        var done = new TaskCompletionSource<bool>();
        void OnNav(object? s, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
        // The handler is removed in the finally below, so handlers from earlier jobs never pile up
        // on the shared view.
        printView.CoreWebView2.NavigationCompleted += OnNav;
        try
        {
            printView.CoreWebView2.Navigate(new Uri(file).AbsoluteUri);
            // If the page does not finish loading within 15 seconds, the job fails with a
            // TimeoutException.
            if (await Task.WhenAny(done.Task, Task.Delay(15_000)) != done.Task)
                throw new TimeoutException("The document took too long to load for printing.");
        }
        finally { printView.CoreWebView2.NavigationCompleted -= OnNav; }

        // Give webfonts and late layout a moment to settle before measuring and printing.
        await printView.CoreWebView2.ExecuteScriptAsync("document.fonts ? document.fonts.status : ''");
        // The caller can lengthen or shorten the settle pause with settleMs. The default is 250
        // ms.
        await Task.Delay((int)(Num(msg, "settleMs") ?? 250));

        // A fire-and-forget timer deletes the temp page two minutes later. Errors from the delete
        // are ignored.
        _ = Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(_ => { try { File.Delete(file); } catch { } });

        var s = printView.CoreWebView2.Environment.CreatePrintSettings();
        // Width defaults to 210 mm.
        var widthMm = Num(msg, "widthMm") ?? 210;
        double heightMm;
        // A positive heightMm is used as given. A zero, negative or missing value makes the code
        // measure the rendered content instead.
        if (Num(msg, "heightMm") is { } h && h > 0) heightMm = h;
        else
        {
            var js = await printView.CoreWebView2.ExecuteScriptAsync(
                "Math.ceil(Math.max(document.documentElement.scrollHeight, document.body ? document.body.scrollHeight : 0))");
            // The script result is the height in CSS pixels, converted at 96 px per inch with 4 mm
            // added. For example, 1123 px gives 1123 × 25.4 / 96 ≈ 297.1, plus 4 makes about 301.1
            // mm. If the result is not a number, A4 height (297 mm) is used.
            heightMm = double.TryParse(js, out var px) ? px * 25.4 / 96 + 4 : 297;
        }

        s.Orientation = Bool(msg, "landscape") ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
        // The print settings take inches, so millimetres are divided by 25.4. For example, 210 mm
        // becomes about 8.27 in.
        s.PageWidth = widthMm / 25.4;
        s.PageHeight = heightMm / 25.4;
        // With no marginMm the margin is 0, and the same margin applies to all four sides.
        var margin = (Num(msg, "marginMm") ?? 0) / 25.4;
        s.MarginLeft = s.MarginRight = s.MarginTop = s.MarginBottom = margin;
        s.ShouldPrintBackgrounds = true;
        s.ShouldPrintHeaderAndFooter = false;
        s.ScaleFactor = 1.0;
        return s;
    }

    /// <summary>
    /// The gate is held across both the load and the print, so a second request cannot navigate the
    /// print view in the middle of a job.
    /// </summary>
    private async Task<object> PrintAsync(JsonElement msg)
    {
        await _printGate.WaitAsync();
        try
        {
            var settings = await PrepareAsync(msg);
            var printer = Str(msg, "printer");
            if (!string.IsNullOrWhiteSpace(printer)) settings.PrinterName = printer;
            // Copies are truncated to a whole number and clamped to the range 1 to 10. For
            // example, 0 becomes 1, 2.7 becomes 2, and 25 becomes 10.
            settings.Copies = Math.Clamp((int)(Num(msg, "copies") ?? 1), 1, 10);

            if (Bool(msg, "dialog"))
            {
                // ShowPrintUI opens the system dialog for the loaded page and returns at once. The
                // reply only says "dialog" and does not wait for the user's choice.
                printView.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
                return new { status = "dialog" };
            }

            var status = await printView.CoreWebView2.PrintAsync(settings);
            // Any status other than Succeeded throws, so HandleAsync sends the message to the page
            // as an ok=false reply.
            return status switch
            {
                CoreWebView2PrintStatus.Succeeded => new { status = "printed" },
                CoreWebView2PrintStatus.PrinterUnavailable => throw new InvalidOperationException(
                    $"Printer '{printer ?? "default"}' is not available. Check that it is on and connected, or pick another printer in Settings → Printing."),
                _ => throw new InvalidOperationException("Printing failed. Check the printer and try again.")
            };
        }
        finally { _printGate.Release(); }
    }

    private async Task<object?> PdfAsync(JsonElement msg)
    {
        // The default name carries a local timestamp down to the second.
        var name = Str(msg, "fileName") ?? $"Document-{DateTime.Now:yyyyMMdd-HHmmss}.pdf";
        // Every character that is invalid in a file name becomes '-'. For example, "a/b.pdf"
        // becomes "a-b.pdf".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PelraVia");
        Directory.CreateDirectory(folder);

        string? path;
        // The save dialog is shown unless the request sets ask to false. With ask false, the file
        // goes straight into the Documents subfolder under the cleaned name.
        if (Bool(msg, "ask", true))
        {
            using var sfd = new SaveFileDialog { FileName = name, InitialDirectory = folder, Filter = "PDF (*.pdf)|*.pdf", DefaultExt = "pdf", AddExtension = true };
            path = sfd.ShowDialog(form) == DialogResult.OK ? sfd.FileName : null;
        }
        else path = Path.Combine(folder, name);
        // A cancelled dialog returns null before the gate is taken, so no page is loaded.
        if (path is null) return null;

        // The gate is taken only after the dialog closes, so a dialog left open does not hold up
        // other print jobs.
        await _printGate.WaitAsync();
        try
        {
            var settings = await PrepareAsync(msg);
            if (!await printView.CoreWebView2.PrintToPdfAsync(path, settings))
                throw new InvalidOperationException("Could not create the PDF.");
        }
        finally { _printGate.Release(); }

        // The finished PDF is opened in its associated app unless open is false. A failure to
        // launch it is ignored.
        if (Bool(msg, "open", true))
        {
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
        }
        return new { path };
    }

    private object? SaveFile(JsonElement msg)
    {
        var name = Str(msg, "fileName") ?? "export.csv";
        // The file extension drives the dialog filter. For example, "report.xlsx" offers "XLSX
        // file (*.xlsx)" plus "All files".
        var ext = Path.GetExtension(name).TrimStart('.');
        using var sfd = new SaveFileDialog
        {
            FileName = name,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Filter = $"{ext.ToUpperInvariant()} file (*.{ext})|*.{ext}|All files (*.*)|*.*"
        };
        // A cancelled dialog returns null, and nothing is written.
        if (sfd.ShowDialog(form) != DialogResult.OK) return null;
        var text = Str(msg, "text");
        var b64 = Str(msg, "base64");
        // base64 wins when both base64 and text are sent. Text is written as UTF-8 with a BOM, and
        // an empty file is written when neither is sent.
        if (b64 is not null) File.WriteAllBytes(sfd.FileName, Convert.FromBase64String(b64));
        else File.WriteAllText(sfd.FileName, text ?? "", new UTF8Encoding(true));
        return new { path = sfd.FileName };
    }

    private static void OpenPath(string? path)
    {
        // A blank path, or one that names neither a file nor a folder, does nothing.
        if (string.IsNullOrWhiteSpace(path)) return;
        // A file is shown selected inside its folder in Explorer. A folder is opened directly.
        if (File.Exists(path)) Process.Start("explorer.exe", $"/select,\"{path}\"");
        else if (Directory.Exists(path)) Process.Start("explorer.exe", $"\"{path}\"");
    }

    private string? PickFolder(string? initial)
    {
        using var f = new FolderBrowserDialog { UseDescriptionForTitle = true, Description = "Choose a folder", ShowNewFolderButton = true };
        // The initial folder is used only if it exists. A cancelled dialog returns null.
        if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial)) f.InitialDirectory = initial;
        return f.ShowDialog(form) == DialogResult.OK ? f.SelectedPath : null;
    }

    private string? PickFile(string filter)
    {
        // CheckFileExists makes the dialog accept only existing files. A cancelled dialog returns
        // null.
        using var f = new OpenFileDialog { Filter = filter, CheckFileExists = true };
        return f.ShowDialog(form) == DialogResult.OK ? f.FileName : null;
    }

    private async Task<object> InstallUpdateAsync(string url, string? sha256)
    {
        // Only HTTPS URLs are accepted, compared without regard to case, and a checksum must be
        // present before anything is downloaded.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Updates must be downloaded over HTTPS.");
        if (string.IsNullOrWhiteSpace(sha256))
            throw new InvalidOperationException("The update has no checksum, so it cannot be verified.");
        var target = Path.Combine(Path.GetTempPath(), "TelnoMex", Path.GetFileName(new Uri(url).LocalPath));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // ResponseHeadersRead returns once the headers arrive, so the body streams through the
        // loop below instead of being buffered first. The 30-minute timeout covers slow downloads.
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
        using (var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            res.EnsureSuccessStatusCode();
            // Without a Content-Length header, total is 0 and the percent stays -1.
            var total = res.Content.Headers.ContentLength ?? 0;
            await using var src = await res.Content.ReadAsStreamAsync();
            await using var dst = File.Create(target);
            var buffer = new byte[81920];
            long read = 0;
            var lastPct = -1;
            int n;
            while ((n = await src.ReadAsync(buffer)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n));
                read += n;
                // Example: 40,960 bytes read out of 81,920 gives 50.
                var pct = total > 0 ? (int)(read * 100 / total) : -1;
                // A progress message is posted only when the whole-number percent changes, so
                // there are at most about 101 of them. With an unknown length the percent stays
                // -1, equal to lastPct, so no progress is ever sent.
                if (pct != lastPct) { lastPct = pct; Reply(new { type = "update-progress", pct, read, total }); }
            }
        }

        if (!string.IsNullOrWhiteSpace(sha256))
        {
            await using var fs = File.OpenRead(target);
            // The hash is formatted as lowercase hex and compared, ignoring case, with the trimmed
            // expected value.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();
            if (!hash.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // A file that does not match is deleted before the error is thrown.
                File.Delete(target);
                throw new InvalidOperationException("The downloaded update is damaged (checksum mismatch). Please try again.");
            }
        }

        // The downloaded installer is launched through the shell with the silent-install switches.
        Process.Start(new ProcessStartInfo(target, "/SILENT /SP- /NOCANCEL /CLOSEAPPLICATIONS") { UseShellExecute = true });
        // Exit is delayed 800 ms and sent to the UI thread with BeginInvoke. This gives
        // HandleAsync time to post the started=true reply first.
        _ = Task.Delay(800).ContinueWith(_ => form.BeginInvoke((Action)Application.Exit));
        return new { started = true };
    }
}
