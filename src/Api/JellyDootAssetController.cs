/*
 * Serves the plugin's embedded script and stylesheet from the executing assembly's manifest
 * resources under the JellyDoot route, with anonymous access allowed so clients can load them
 * without credentials.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace JellyDoot.Api
{
    [ApiController]
    [Route("JellyDoot")]
    public class JellyDootAssetController : ControllerBase
    {
        [HttpGet("jellydoot.js")]
        [AllowAnonymous]
        public IActionResult GetScript()
        {
            var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("JellyDoot.web.jellydoot.js");
            // A null stream means no embedded resource has this exact name, so the request gets a
            // 404.
            if (stream == null) return NotFound();
            return File(stream, "application/javascript");
        }

        [HttpGet("jellydoot.css")]
        [AllowAnonymous]
        public IActionResult GetCss()
        {
            var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("JellyDoot.web.jellydoot.css");
            if (stream == null) return NotFound();
            return File(stream, "text/css");
        }
    }
}
