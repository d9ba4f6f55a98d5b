/*
 * Jellyfin plugin entry point. On construction it publishes itself through the static Instance,
 * opens the database, refreshes the script and stylesheet tags in the web client's index.html, and
 * patches the itemDetails chunk. It also registers one embedded HTML configuration page.
 */
using JellyDoot.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using Microsoft.Extensions.Logging;

namespace JellyDoot;

public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    /// <summary>
    /// Set in the constructor so other code can reach the plugin and its Db.
    /// </summary>
    public static Plugin? Instance { get; private set; }
    internal Data.Database Db { get; private set; } = null!;

    public override string Name => "JellyDoot";
    public override Guid Id => Guid.Parse("c3d4e5f6-a7b8-9012-cdef-123456789012");
    public override string Description => "Community recommendations and comments for Jellyfin.";

    public Plugin(IApplicationPaths appPaths, IXmlSerializer xmlSerializer, ILogger<Plugin> logger, ILoggerFactory loggerFactory)
        : base(appPaths, xmlSerializer)
    {
        Instance = this;
        try
        {
            Db = new Data.Database(appPaths, loggerFactory.CreateLogger<Data.Database>());
        }
        catch (Exception ex)
        {
            // The error is logged and startup continues; Db then stays unassigned.
            logger.LogError(ex, "[JellyDoot] Database init failed");
        }
        // Remove runs first because Add skips the file when tagged lines are already present.
        // Running both ensures the tags are written fresh on each start.
        ScriptInjector.Remove("JellyDoot", appPaths, logger);
        ScriptInjector.Add("JellyDoot", appPaths, logger);
        ChunkPatcher.Patch(appPaths.WebPath, logger);
    }

    public IEnumerable<PluginPageInfo> GetPages() => new[]
    {
        new PluginPageInfo
        {
            // The resource path is built from the class namespace, so it must match the embedded
            // file's location in the assembly.
            Name = "JellyDootConfig",
            EmbeddedResourcePath = GetType().Namespace + ".web.jellydoot-config.html"
        }
    };
}
