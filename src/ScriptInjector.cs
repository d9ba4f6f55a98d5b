/*
 * Keeps one pair of stylesheet and script tags for the plugin in the web client's index.html. Each
 * tag carries a plugin attribute with the plugin name. Remove deletes every line with that
 * attribute. Add inserts the pair before the last closing body tag, but only if no such attribute
 * is present yet. Both methods return quietly when index.html is absent.
 */
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Logging;

namespace JellyDoot;

/// <summary>
/// Injects the external plugin JS/CSS references into index.html at startup.
/// </summary>
internal static class ScriptInjector
{
    public static void Remove(string pluginName, IApplicationPaths appPaths, ILogger logger)
    {
        try
        {
            // A null WebPath becomes an empty string, so the path resolves to a relative
            // index.html.
            var indexPath = Path.Combine(appPaths.WebPath ?? "", "index.html");
            if (!File.Exists(indexPath)) return;

            // Drops whole lines, so it depends on each tag sitting on its own line, as Add writes
            // them. The file is rewritten even when no line matched.
            var lines = File.ReadAllText(indexPath)
                .Split('\n')
                .Where(l => !l.Contains($"plugin=\"{pluginName}\""))
                .ToArray();

            File.WriteAllText(indexPath, string.Join('\n', lines));
            logger.LogInformation("[{Plugin}] Removed old script tags from index.html.", pluginName);
        }
        catch { /* Non-fatal */ }
    }

    public static void Add(string pluginName, IApplicationPaths appPaths, ILogger logger)
    {
        try
        {
            var indexPath = Path.Combine(appPaths.WebPath ?? "", "index.html");
            if (!File.Exists(indexPath)) return;

            var content = File.ReadAllText(indexPath);
            var css = $"\n    <link rel=\"stylesheet\" href=\"/JellyDoot/jellydoot.css\" plugin=\"{pluginName}\">";
            var js  = $"\n    <script src=\"/JellyDoot/jellydoot.js\" plugin=\"{pluginName}\"></script>";

            // Already present
            if (content.Contains($"plugin=\"{pluginName}\"")) return;

            const string bodyClose = "</body>";
            // LastIndexOf finds the final closing body tag, ignoring case.
            var insertAt = content.LastIndexOf(bodyClose, StringComparison.OrdinalIgnoreCase);
            if (insertAt < 0)
            {
                logger.LogWarning("[{Plugin}] </body> not found in index.html — script tags not injected.", pluginName);
                return;
            }

            // Each tag starts with a newline and an indent, so each sits on its own line and
            // Remove can later find it.
            content = content[..insertAt] + css + js + "\n" + content[insertAt..];
            File.WriteAllText(indexPath, content);

            // Deletes the precompressed copies so none with the old content is left beside the
            // rewritten file.
            foreach (var sfx in new[] { ".gz", ".br" })
            {
                var f = indexPath + sfx;
                if (File.Exists(f)) { File.Delete(f); logger.LogInformation("[{Plugin}] Deleted stale {File}.", pluginName, Path.GetFileName(f)); }
            }

            logger.LogInformation("[{Plugin}] Injected script tags into index.html.", pluginName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Plugin}] Failed to inject script tags into index.html.", pluginName);
        }
    }
}
