using Microsoft.Extensions.Logging;

namespace JellyDoot;

/// <summary>
/// Patches the itemDetails chunk to add the JellyDoot button, comments section and loader snippet.
/// </summary>
internal static class ChunkPatcher
{
    /// <summary>
    /// Appended at the end of every patched chunk; Strip cuts from a newline followed by this text,
    /// so changing it leaves earlier loaders in place on the next start.
    /// </summary>
    private const string InjectionStartMarker = "// JellyDoot-chunk-v1";

    // HTML markers — plain (non-minified) chunk files use these.
    private const string HtmlBlockStart = "<!--JD-->";
    /// <summary>
    /// Every injected fragment is wrapped in these two markers so Strip can remove it; a start
    /// marker with no end after it stops the removal loop and leaves the rest in place.
    /// </summary>
    private const string HtmlBlockEnd   = "<!--/JD-->";

    // Button container: the recommend button is inserted right after this opening tag,
    // so it becomes the first child of the container.
    private const string ButtonContainerMarker =
        "<div class=\"mainDetailButtons focuscontainer-x\">";

    // Patterns for stripping old injections (used by Strip())
    private const string OldJdButtonAny  = "<button id=\"jd-thumb-btn\"";
    private const string OldJdCommentsAny = "<div id=\"jd-comments-section\"";

    /// <summary>Strips old injections and inserts the external loader reference.</summary>
    public static void Patch(string webPath, ILogger logger)
    {
        if (string.IsNullOrEmpty(webPath)) return;

        // Every matching chunk under the web path is patched, including copies in nested folders,
        // and one file failing does not stop the others.
        string[] matches;
        try
        {
            matches = Directory.GetFiles(webPath, "itemDetails-index-html*.chunk.js", SearchOption.AllDirectories);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[JellyDoot] Cannot search web path for itemDetails chunk.");
            return;
        }

        if (matches.Length == 0)
        {
            logger.LogWarning("[JellyDoot] No itemDetails chunk found in {WebPath} — HTML not injected.", webPath);
            return;
        }

        foreach (var file in matches)
        {
            try
            {
                logger.LogInformation("[JellyDoot] Patching chunk: {File}", file);

                // Strip runs before the template patch and the loader append so repeated startups
                // stay idempotent; patching first would stack a second button and loader on each
                // restart.
                var chunk = File.ReadAllText(file, System.Text.Encoding.UTF8);
                chunk = Strip(chunk, logger);
                chunk = PatchHtmlTemplate(chunk, logger);
                chunk = chunk + BuildInjection(logger);
                File.WriteAllText(file, chunk, System.Text.Encoding.UTF8);

                var gz = file + ".gz";
                // A leftover .gz copy would still hold the unpatched chunk and could be served
                // instead of the edited file, so it is deleted.
                if (File.Exists(gz)) { File.Delete(gz); logger.LogInformation("[JellyDoot] Deleted stale {Gz}", gz); }

                logger.LogInformation("[JellyDoot] Chunk patched ({Bytes} bytes): {File}", chunk.Length, Path.GetFileName(file));
            }
            catch (UnauthorizedAccessException)
            {
                logger.LogError("[JellyDoot] Permission denied — Jellyfin needs write access to {File}", file);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[JellyDoot] Failed to patch {File}", file);
            }
        }
    }

    // ── Strip previous injections ─────────────────────────────────────────────

    private static string Strip(string chunk, ILogger logger)
    {
        var before = chunk.Length;

        // HTML-marker blocks (plain chunks)
        while (true)
        {
            var s = chunk.IndexOf(HtmlBlockStart, StringComparison.Ordinal);
            if (s < 0) break;
            var e = chunk.IndexOf(HtmlBlockEnd, s, StringComparison.Ordinal);
            if (e < 0) break;
            // Removes the markers together with everything between them, including the markers
            // themselves.
            chunk = chunk[..s] + chunk[(e + HtmlBlockEnd.Length)..];
        }

        // Legacy createElement-style injections (from the object-injection approach)
        chunk = StripElement(chunk, OldJdButtonAny,  "</button>");
        chunk = StripElement(chunk, OldJdCommentsAny, "</div>");

        // Strip any previously-appended plugin code from the chunk:
        // always cut at the first occurrence of our markers before re-appending fresh output.
        var cutAt = int.MaxValue;
        // Everything from the first loader marker to the end of the file is dropped, so the loader
        // must always stay the last thing appended to the chunk.
        var idx = chunk.IndexOf("\n" + InjectionStartMarker, StringComparison.Ordinal);
        if (idx >= 0 && idx < cutAt) cutAt = idx;
        // Also matches a loader appended without the marker comment line.
        idx = chunk.IndexOf("\n;(function(){if(document.querySelector('link[data-jd]')", StringComparison.Ordinal);
        if (idx >= 0 && idx < cutAt) cutAt = idx;
        if (cutAt < int.MaxValue)
            chunk = chunk[..cutAt];

        logger.LogDebug("[JellyDoot] Strip: {Before} → {After} bytes", before, chunk.Length);
        return chunk;
    }

    /// <summary>
    /// Removes each span from openPrefix to the first closeTag after it. A nested element with the
    /// same close tag would end the span early.
    /// </summary>
    private static string StripElement(string chunk, string openPrefix, string closeTag)
    {
        while (true)
        {
            var start = chunk.IndexOf(openPrefix, StringComparison.Ordinal);
            if (start < 0) break;
            var end = chunk.IndexOf(closeTag, start, StringComparison.Ordinal);
            if (end < 0) break;
            chunk = chunk[..start] + chunk[(end + closeTag.Length)..];
        }
        return chunk;
    }

    // ── HTML template injection ───────────────────────────────────────────────

    /// <summary>
    /// Injects button and comments into the itemDetails HTML template.
    /// The button becomes the first child of the button container; the comments
    /// section is placed before the similar-items section.
    /// </summary>
    private static string PatchHtmlTemplate(string chunk, ILogger logger)
    {
        // Starts hidden through the "hide" class; the page script decides when to show it.
        const string buttonHtml =
            HtmlBlockStart + "<button id=\"jd-thumb-btn\" type=\"button\" class=\"button-flat hide detailButton\" title=\"Recommend\"><div class=\"detailButton-content\"><span class=\"material-icons detailButton-icon thumb_up\" aria-hidden=\"true\"></span></div></button>" + HtmlBlockEnd;

        const string commentsHtml =
            HtmlBlockStart + "<div id=\"jd-comments-section\" class=\"verticalSection detailVerticalSection\" style=\"display:none\"></div>" + HtmlBlockEnd;

        const string similarCollapsibleMarker = "<div id=\"similarCollapsible\"";

        if (chunk.Contains(ButtonContainerMarker, StringComparison.Ordinal))
        {
            // Insert button after the container opening tag, so it's a child element
            chunk = chunk.Replace(ButtonContainerMarker, ButtonContainerMarker + buttonHtml, StringComparison.Ordinal);
            logger.LogDebug("[JellyDoot] Recommend button injected.");
        }
        else
        {
            logger.LogWarning("[JellyDoot] mainDetailButtons container not found — recommend button not injected.");
        }

        if (chunk.Contains(similarCollapsibleMarker, StringComparison.Ordinal))
        {
            // Inserted before the marker rather than after it, so the comments sit ahead of the
            // similar-items section instead of inside it.
            chunk = chunk.Replace(similarCollapsibleMarker, commentsHtml + similarCollapsibleMarker, StringComparison.Ordinal);
            logger.LogDebug("[JellyDoot] Comments section injected.");
        }
        else
        {
            logger.LogWarning("[JellyDoot] #similarCollapsible not found — comments section not injected.");
        }

        return chunk;
    }

    // ── Build injected JS ─────────────────────────────────────────────────────

    /// <summary>
    /// Builds a loader snippet that adds the plugin stylesheet and script to the page
    /// when they are not present yet.
    /// </summary>
    private static string BuildInjection(ILogger logger)
    {
        logger.LogDebug("[JellyDoot] Appending external loader snippet to chunk.");

        // The leading newline matters: Strip only looks for the marker when a newline comes right
        // before it.
        return "\n" +
               InjectionStartMarker + "\n" +
               ";(function(){" +
               "if(!document.querySelector('link[data-jd]')){" +
               "var l=document.createElement('link');" +
               "l.rel='stylesheet';" +
               "l.href='/JellyDoot/jellydoot.css';" +
               "l.setAttribute('data-jd','1');" +
               "document.head.appendChild(l);" +
               "}" +
               "if(!document.querySelector('script[data-jd]')){" +
               "var s=document.createElement('script');" +
               "s.defer=true;" +
               "s.src='/JellyDoot/jellydoot.js';" +
               "s.setAttribute('data-jd','1');" +
               "document.head.appendChild(s);" +
               "}" +
               "})();\n";
    }
}
