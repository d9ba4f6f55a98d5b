/*
 * Tests how the plugin patches the web client at start-up, and checks that its script, stylesheet
 * and settings page are served. The fixture built the host twice on the same data folder, so
 * finding each injected snippet exactly once shows that the patch is not applied again on restart.
 */
using System.Net;

namespace JellyDoot.Tests;

public class WebTests(HostFixture host) : HostTests(host)
{
    /// <summary>
    /// Counts occurrences by splitting: "a-b-c" split on "-" gives 3 parts, so the count is 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public void Start_up_patches_the_web_folder_once_across_a_restart()
    {
        var web = Path.Combine(Host.DataDir, "web");
        var index = File.ReadAllText(Path.Combine(web, "index.html"));
        Assert.Equal(1, Count(index, "<script src=\"/JellyDoot/jellydoot.js\" plugin=\"JellyDoot\">"));
        Assert.Equal(1, Count(index, "<link rel=\"stylesheet\" href=\"/JellyDoot/jellydoot.css\" plugin=\"JellyDoot\">"));

        // Single fails if the pattern matches no chunk file or more than one.
        var chunk = File.ReadAllText(Directory.GetFiles(web, "itemDetails-index-html*.chunk.js").Single());
        Assert.Equal(1, Count(chunk, "<div class=\"mainDetailButtons focuscontainer-x\"><!--JD--><button id=\"jd-thumb-btn\""));
        Assert.Equal(1, Count(chunk, "<!--JD--><div id=\"jd-comments-section\""));
        Assert.Equal(1, Count(chunk, "s.src='/JellyDoot/jellydoot.js'"));
    }

    [Theory]
    [InlineData("/JellyDoot/jellydoot.js", "application/javascript", "jd-thumb-btn")]
    [InlineData("/JellyDoot/jellydoot.css", "text/css", "#jd-comments-section")]
    [InlineData("/web/ConfigurationPage?name=JellyDootConfig", "text/html", "pluginConfigurationPage")]
    public async Task Plugin_assets_and_settings_page_are_served(string url, string type, string content)
    {
        var res = await Host.Client().GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        // MediaType leaves out any charset parameter, so text/css matches even when a charset is
        // sent.
        Assert.Equal(type, res.Content.Headers.ContentType!.MediaType);
        Assert.Contains(content, await res.Content.ReadAsStringAsync());
    }
}
