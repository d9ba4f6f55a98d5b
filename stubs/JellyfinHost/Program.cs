// Stand-in for the Jellyfin server, which can't be had here: it creates the plugin with the services
// that Jellyfin hands it, mounts its controllers, signs requests in by token, answers the server calls
// that the plugin and its pages make, and serves a stand-in web client from its web folder.
using JellyDoot;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.FileProviders;

namespace JellyfinHost;

public static class Program
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>
    /// Builds the server with the plugin loaded. Settings: --datadir (default ./jellyfin-data) and
    /// --urls (default http://127.0.0.1:8096), or the same names as environment variables.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(Program).Assembly.GetName().Name
        });
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:8096");

        var paths = new ApplicationPaths(Path.GetFullPath(builder.Configuration["datadir"] ?? "jellyfin-data"));
        if (!Directory.Exists(paths.WebPath)) CopyDirectory(Path.Combine(AppContext.BaseDirectory, "web"), paths.WebPath);

        builder.Services.AddSingleton<IApplicationPaths>(paths);
        builder.Services.AddSingleton<IXmlSerializer, XmlSerializer>();
        builder.Services.AddSingleton<Plugin>();
        builder.Services.AddSingleton(Users.Load(Path.Combine(AppContext.BaseDirectory, "users.json")));
        new PluginServiceRegistrator().RegisterServices(builder.Services);
        builder.Services.AddHttpClient();
        builder.Services.AddAuthentication(TokenAuthHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, TokenAuthHandler>(TokenAuthHandler.SchemeName, null);
        builder.Services.AddAuthorization();
        builder.Services.AddControllers()
            .AddApplicationPart(typeof(Plugin).Assembly)
            .AddJsonOptions(o =>
            {
                o.JsonSerializerOptions.PropertyNamingPolicy = null;
                o.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
            });

        var app = builder.Build();
        app.Services.GetRequiredService<Plugin>();
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(paths.WebPath), RequestPath = "/web" });
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        return app;
    }

    private static void CopyDirectory(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }
}
