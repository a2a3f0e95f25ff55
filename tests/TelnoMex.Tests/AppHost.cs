using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace TelnoMex.Tests;

/// <summary>
/// The app's net10.0 build running as its own process on a free loopback port, with a fresh
/// TELNOMEX_DATA folder, so every test class that uses it starts from a new shop.
/// </summary>
public sealed class AppHost : IAsyncLifetime
{
    private Process? _server;
    public string DataDir { get; } = Directory.CreateTempSubdirectory("telnomex-").FullName;
    public HttpClient Http { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var url = $"http://127.0.0.1:{port}";
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "TelnoMex.App.dll"), "--urls", url },
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.Environment["TELNOMEX_DATA"] = DataDir;
        start.Environment.Remove("QUPOS_HOSTED");
        start.Environment.Remove("QUPOS_POSTGRES");
        _server = Process.Start(start)!;
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        Http = new HttpClient { BaseAddress = new Uri(url) };
        for (var i = 0; i < 600 && !_server.HasExited; i++)
        {
            try { if ((await Http.GetAsync("api/app/info")).IsSuccessStatusCode) return; }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        throw new InvalidOperationException("The server did not start.");
    }

    public Task DisposeAsync()
    {
        try { _server?.Kill(true); } catch (InvalidOperationException) { }
        _server?.WaitForExit(5000);
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    /// <summary>Completes first-run setup (Sqlite, GST, admin/admin1, no samples unless asked) and signs the admin in.</summary>
    public async Task<HttpClient> SetupAsync(object? request = null)
    {
        var res = await Http.PostAsJsonAsync("api/setup/complete", request ?? new
        {
            provider = "Sqlite", taxMode = "GST", adminUsername = "admin", adminPassword = "admin1", loadSampleItems = false,
            shop = new { name = "Test Shop", state = "Karnataka" },
        });
        Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
        var done = await res.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((true, false), (done.GetProperty("success").GetBoolean(), done.GetProperty("joined").GetBoolean()));
        return await LoginAsync("admin", "admin1");
    }

    /// <summary>A client carrying the bearer token of the given user.</summary>
    public async Task<HttpClient> LoginAsync(string username, string password)
    {
        var res = await Http.PostAsJsonAsync("api/auth/login", new { username, password });
        Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
        var token = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        var client = new HttpClient { BaseAddress = Http.BaseAddress };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}
