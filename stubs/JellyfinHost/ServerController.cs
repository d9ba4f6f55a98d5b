// Stand-in for the parts of the Jellyfin server's API that the plugin and its pages call.
using JellyDoot;
using JellyDoot.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace JellyfinHost;

[Authorize]
public class ServerController(Plugin plugin, Users users) : ControllerBase
{
    [HttpGet("Users/{id}")]
    public IActionResult GetUser(string id)
    {
        var user = users.ById(id);
        if (user is null) return NotFound();
        // Returns only Id, Name and Policy.IsAdministrator, whereas Jellyfin's user object carries
        // many more fields.
        return Ok(new { user.Id, user.Name, Policy = new { user.IsAdministrator } });
    }

    [HttpGet("Plugins/{pluginId}/Configuration")]
    public IActionResult GetConfiguration(Guid pluginId)
        => pluginId == plugin.Id ? Ok(plugin.Configuration) : NotFound();

    /// <summary>Only a server administrator may change a plugin's settings, as in Jellyfin.</summary>
    [HttpPost("Plugins/{pluginId}/Configuration")]
    public IActionResult UpdateConfiguration(Guid pluginId, [FromBody] PluginConfiguration configuration)
    {
        if (pluginId != plugin.Id) return NotFound();
        if (users.ById(User.FindFirst("Jellyfin-UserId")!.Value) is not { IsAdministrator: true }) return Forbid();
        plugin.UpdateConfiguration(configuration);
        return NoContent();
    }

    [HttpGet("web/ConfigurationPage")]
    [AllowAnonymous]
    public IActionResult GetConfigurationPage(string name)
    {
        var page = plugin.GetPages().FirstOrDefault(p => p.Name == name);
        var stream = page is null ? null : plugin.GetType().Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
        return stream is null ? NotFound() : File(stream, "text/html");
    }
}
