/*
 * Checks the first start, sign-in, roles and licensing against the running server. AdminAsync
 * returns an admin client whether or not another test has already set up the shop, so the tests in
 * ServerTests do not depend on the order they run in. TrialTests has its own AppHost fixture
 * instance, because it changes the trial record stored in the database to push the trial past its
 * end.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using TelnoMex.Core.Data;
using TelnoMex.Core.Licensing;
using TelnoMex.Core.Services;
using Xunit;

namespace TelnoMex.Tests;

/// <summary>The start, sign-in and roles, over HTTP against the running server.</summary>
public sealed class ServerTests(AppHost host) : IClassFixture<AppHost>
{
    /// <summary>The admin client; the shop is set up by whichever test comes first.</summary>
    private async Task<HttpClient> AdminAsync()
    {
        // The first test to run finds setup incomplete and performs it. Every later test signs in
        // with the admin password chosen during setup.
        var info = await host.Http.GetFromJsonAsync<JsonElement>("api/app/info");
        return info.GetProperty("setupCompleted").GetBoolean()
            ? await host.LoginAsync("admin", "admin1")
            : await host.SetupAsync();
    }

    [Fact]
    public async Task A_signed_in_admin_acts_under_its_own_name_and_counter()
    {
        var admin = await AdminAsync();
        // The username is sent padded and capitalised, and the login still succeeds as the admin.
        var login = await (await host.Http.PostAsJsonAsync("api/auth/login", new { username = " Admin ", password = "admin1" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Admin", login.GetProperty("user").GetProperty("role").GetString());

        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("api/items")).StatusCode);
        var expense = await (await admin.PostAsJsonAsync("api/expenses", new { amount = 50, mode = "Cash" })).Content.ReadFromJsonAsync<JsonElement>();
        // The expense is stamped with the signed-in user's name and counter, not with anything
        // sent in the body.
        Assert.Equal("admin", expense.GetProperty("userName").GetString());
        Assert.Equal("Counter 1", expense.GetProperty("counter").GetString());

        var users = await admin.GetFromJsonAsync<JsonElement>("api/users");
        // Signing in stamps the user's lastLoginAt.
        Assert.NotEqual(JsonValueKind.Null, users.EnumerateArray().Single(u => u.GetProperty("username").GetString() == "admin")
            .GetProperty("lastLoginAt").ValueKind);
    }

    [Fact]
    public async Task App_info_reports_the_trial_once_set_up()
    {
        await AdminAsync();
        var license = (await host.Http.GetFromJsonAsync<JsonElement>("api/app/info")).GetProperty("license");
        Assert.Equal("trial", license.GetProperty("state").GetString());
        // On a freshly set up shop, all 30 trial days remain and writes are allowed.
        Assert.Equal(30, license.GetProperty("trialDaysLeft").GetInt32());
        Assert.True(license.GetProperty("canWrite").GetBoolean());
    }

    [Fact]
    public async Task A_wrong_password_an_inactive_user_a_missing_token_and_a_user_role_are_refused()
    {
        var admin = await AdminAsync();
        // Both users get role 3. "gone" is created inactive so that its sign-in can be shown to
        // fail.
        foreach (var (name, active) in new[] { ("clerk", true), ("gone", false) })
            Assert.True((await admin.PostAsJsonAsync("api/users", new { username = name, role = 3, isActive = active, password = "pass1" })).IsSuccessStatusCode);

        async Task<HttpStatusCode> Login(string username, string password) =>
            (await host.Http.PostAsJsonAsync("api/auth/login", new { username, password })).StatusCode;
        Assert.Equal(HttpStatusCode.Unauthorized, await Login("admin", "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, await Login("nobody", "pass1"));
        Assert.Equal(HttpStatusCode.Unauthorized, await Login("gone", "pass1"));
        // A request with no token is refused as unauthorised, not forbidden.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Http.GetAsync("api/items")).StatusCode);

        var clerk = await host.LoginAsync("clerk", "pass1");
        Assert.Equal(HttpStatusCode.OK, (await clerk.GetAsync("api/items")).StatusCode);
        // A User-role clerk can read items but cannot list users.
        Assert.Equal(HttpStatusCode.Forbidden, (await clerk.GetAsync("api/users")).StatusCode);
    }
}

/// <summary>The licence in force: its own server, since an ended trial leaves the shop read-only.</summary>
public sealed class TrialTests(AppHost host) : IClassFixture<AppHost>
{
    [Fact]
    public async Task After_the_trial_writes_are_refused_while_reads_sign_in_and_activation_go_on()
    {
        var admin = await host.SetupAsync();
        await host.Http.GetAsync("api/app/info");   // writes the trial row
        await using (var db = DbFactory.Create(new AppConfig { SqlitePath = Path.Combine(host.DataDir, "Data", "billing.db") }))
        {
            // Moving the first run 31 days back puts the shop past the 30-day trial.
            await SettingsStore.SetAsync(db, SettingKeys.Trial, new TrialRecord { FirstRun = DateTime.Now.AddDays(-31), LastSeen = DateTime.Now });
            await db.SaveChangesAsync();
        }

        var license = (await host.Http.GetFromJsonAsync<JsonElement>("api/app/info")).GetProperty("license");
        Assert.Equal("expired", license.GetProperty("state").GetString());

        // Writes are refused as forbidden, with an error that points to a licence key. Reads still
        // succeed.
        var write = await admin.PostAsJsonAsync("api/categories", new { name = "Toys" });
        Assert.Equal(HttpStatusCode.Forbidden, write.StatusCode);
        Assert.Contains("licence key", (await write.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("api/categories")).StatusCode);

        // A key for this machine, signed with a key pair that is not the maker's.
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The key names this machine's id but is signed with a freshly made P-256 key.
        var key = LicenseFormat.Sign(new LicensePayload { MachineId = license.GetProperty("machineId").GetString()!, LicensedTo = "Forged" }, forger);
        // A fresh sign-in still works after the trial has ended.
        var again = await host.LoginAsync("admin", "admin1");
        var activate = await again.PostAsJsonAsync("api/app/activate", new { key });
        Assert.Equal(HttpStatusCode.OK, activate.StatusCode);
        // Activation answers 200 but reports ok as false, and the licence stays expired.
        Assert.False((await activate.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ok").GetBoolean());
        Assert.Equal("expired", (await host.Http.GetFromJsonAsync<JsonElement>("api/app/info")).GetProperty("license").GetProperty("state").GetString());
    }
}
