/*
 * Sets up the web host: registers the config store, licence service, database factory, one
 * database context per request, controllers, token sign-in and the auto-backup service, then
 * builds the request pipeline. The order of the middleware matters. The AppException handler comes
 * first, so refusals thrown further down become a status code plus a JSON error. The licence write
 * guard runs before the controllers, so blocked writes never reach them. Once setup is done, the
 * database is migrated during the build, and a failure there is only logged.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using TelnoMex.Core.Data;
using TelnoMex.Core.Licensing;
using TelnoMex.Core.Services;

namespace TelnoMex.App.Web;

/// <summary>The web host that serves the API to the desktop window, or to browsers when hosted.</summary>
public static class AppServer
{
    /// <summary>
    /// Three parts of the assembly version, e.g. "2.1.0" from 2.1.0.0.
    /// </summary>
    public static string Version { get; } = typeof(AppServer).Assembly.GetName().Version!.ToString(3);

    /// <summary>The signing key for sign-in tokens, from AppConfig.JwtKey.</summary>
    public static SymmetricSecurityKey SigningKey(AppConfig cfg) => new(Convert.FromBase64String(cfg.JwtKey!));

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = new ConfigStore();
        builder.Services.AddSingleton(config);
        builder.Services.AddSingleton(new LicenseService(hosted: config.Current.Hosted));
        builder.Services.AddSingleton<DbFactory>();
        builder.Services.AddScoped<AppDbContext>(sp => sp.GetRequiredService<DbFactory>().Create());
        builder.Services.AddControllers();
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
        {
            // Claim types stay as the token carries them, so the ClaimTypes names used here and in
            // ActorClaims.ToActor must match the issued token.
            o.MapInboundClaims = false;
            o.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = false,
                ValidateAudience = false,
                IssuerSigningKey = SigningKey(config.Current),
                NameClaimType = ClaimTypes.Name,
                RoleClaimType = ClaimTypes.Role,
            };
        });
        builder.Services.AddAuthorization();
        builder.Services.AddHostedService<AutoBackupService>();

        var app = builder.Build();

        // A refusal meant for the user answers with its own status and message.
        app.Use(async (ctx, next) =>
        {
            try { await next(ctx); }
            catch (AppException ex) when (!ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = ex.Status;
                await ctx.Response.WriteAsJsonAsync(new { error = ex.Message });
            }
        });
        app.UseAuthentication();
        app.UseAuthorization();
        app.Use(LicenseHelper.WriteGuardAsync);
        app.MapControllers();

        // An unreachable database must not stop the start: app info reports it to the screen.
        if (config.Current.SetupCompleted)
        {
            try { DbFactory.MigrateAsync(config.Current).GetAwaiter().GetResult(); }
            catch (Exception ex) { app.Logger.LogError(ex, "Bringing the database up to date failed"); }
        }
        return app;
    }
}
