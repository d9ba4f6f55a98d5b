/*
 * Exposes the JellyDoot HTTP API for toggling item recommendations, posting and moderating
 * comments, and listing community picks, all stored through the plugin's static Database. Each
 * write endpoint first turns the caller's claims into a user ID, then calls back into the server's
 * own /Users endpoint over the local connection, forwarding the caller's auth header, to learn the
 * display name or administrator policy. Usernames are cached in a static dictionary shared by all
 * requests. Limits, edit and delete permissions and extra admin IDs come from the plugin
 * configuration, read fresh on each access. The class requires authorization, except for the
 * client-config endpoint.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using JellyDoot.Data;
using JellyDoot.Models;
using JellyDoot.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace JellyDoot.Api
{
    [ApiController]
    [Authorize]
    [Route("JellyDoot")]
    public class JellyDootController : ControllerBase
    {
        private readonly IHttpClientFactory _http;
        private readonly ILogger<JellyDootController> _logger;

        // Uses the plugin's own database
        private static Database Db
            => Plugin.Instance?.Db
               ?? throw new InvalidOperationException("[JellyDoot] Plugin database not initialised");

        public JellyDootController(IHttpClientFactory httpClientFactory, ILogger<JellyDootController> logger)
        {
            _http   = httpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// Tries the claim types in the order listed and takes the first present. A GUID value is
        /// rewritten in "N" form, so "1234abcd-0000-0000-0000-000000000001" becomes
        /// "1234abcd000000000000000000000001", while a non-GUID value is returned as is. Any
        /// exception yields null, which every caller treats as not authenticated.
        /// </summary>
        private string? GetCallerId()
        {
            try
            {
                var raw = User.FindFirst("Jellyfin-UserId")?.Value
                       ?? User.FindFirst("uid")?.Value
                       ?? User.FindFirst("sub")?.Value
                       ?? User.FindFirst("UserId")?.Value
                       ?? User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
                if (raw is null) return null;
                return Guid.TryParse(raw, out var guid) ? guid.ToString("N") : raw;
            }
            catch { return null; }
        }

        /// <summary>
        /// With no plugin instance this falls back to defaults: no limits, editing and deletion
        /// allowed, and an empty admin list.
        /// </summary>
        private PluginConfiguration Config =>
            Plugin.Instance?.Configuration ?? new PluginConfiguration();

        private string ServerBase
        {
            get
            {
                var connection = HttpContext.Connection;
                var address = connection.LocalIpAddress ?? IPAddress.Loopback;
                if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
                var scheme = HttpContext.Features.Get<ITlsConnectionFeature>() is null
                    ? Uri.UriSchemeHttp
                    : Uri.UriSchemeHttps;
                return new UriBuilder(scheme, address.ToString(), connection.LocalPort)
                    .Uri.GetLeftPart(UriPartial.Authority);
            }
        }

        /// <summary>
        /// Prefers the standard Authorization header and otherwise uses X-Emby-Authorization.
        /// Whichever is found is sent on under the Authorization name by JellyfinRequest.
        /// </summary>
        private string? ForwardedAuth
            => Request.Headers["Authorization"].Count > 0
               ? Request.Headers["Authorization"].ToString()
               : Request.Headers["X-Emby-Authorization"].Count > 0
                   ? Request.Headers["X-Emby-Authorization"].ToString()
                   : null;

        /// <summary>
        /// The path is appended directly to ServerBase, so it must begin with "/".
        /// TryAddWithoutValidation keeps the header value exactly as received, even if it is not in
        /// a standard scheme format. With no incoming auth, the request goes out without
        /// credentials.
        /// </summary>
        private HttpRequestMessage JellyfinRequest(HttpMethod method, string path)
        {
            var msg = new HttpRequestMessage(method, ServerBase + path);
            var auth = ForwardedAuth;
            if (!string.IsNullOrEmpty(auth))
                msg.Headers.TryAddWithoutValidation("Authorization", auth);
            return msg;
        }

        /// <summary>
        /// This is static, so entries outlive each controller instance and are shared across
        /// requests. Entries are never removed, so a renamed user keeps the old name for as long as
        /// the process runs.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _usernameCache = new();

        /// <summary>
        /// Returns the "Name" field from /Users/{userId}. A failed call, an error status, or a
        /// missing or empty name falls through to a fallback name, which is also cached, so a
        /// failed lookup is not retried later.
        /// </summary>
        private async Task<string> ResolveUsernameAsync(string userId)
        {
            if (_usernameCache.TryGetValue(userId, out var cached)) return cached;
            try
            {
                using var client = _http.CreateClient();
                using var res = await client.SendAsync(
                    JellyfinRequest(HttpMethod.Get, $"/Users/{userId}"));
                if (res.IsSuccessStatusCode)
                {
                    var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                    if (doc.RootElement.TryGetProperty("Name", out var name))
                    {
                        var username = name.GetString();
                        if (!string.IsNullOrEmpty(username))
                        {
                            _usernameCache[userId] = username;
                            return username;
                        }
                    }
                }
            }
            catch { }

            // Uses at most the first eight characters, so "abcdef0123456789" gives "User_abcdef01"
            // and an ID shorter than eight is used whole.
            var fallback = "User_" + userId[..Math.Min(8, userId.Length)];
            _usernameCache[userId] = fallback;
            return fallback;
        }

        /// <summary>
        /// Splits the configured list on commas, trims each entry and drops empty ones, then
        /// compares case-insensitively; " ABC ,,def" gives ["ABC","def"], and "abc" matches.
        /// Because GetCallerId returns GUIDs in "N" form, a configured GUID only matches when
        /// written without hyphens.
        /// </summary>
        private bool IsPluginAdmin(string callerId)
        {
            var adminIds = Config.AdminUserIds
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return adminIds.Contains(callerId, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The configured list is checked first, without any network call. Otherwise the caller's
        /// own Policy.IsAdministrator is read from /Users/{callerId} using the forwarded auth. A
        /// failed request, a missing property, a non-boolean value or any exception all give false.
        /// </summary>
        private async Task<bool> IsAdminAsync(string callerId)
        {
            if (IsPluginAdmin(callerId)) return true;
            try
            {
                using var client = _http.CreateClient();
                using var res = await client.SendAsync(
                    JellyfinRequest(HttpMethod.Get, $"/Users/{callerId}"));
                if (res.IsSuccessStatusCode)
                {
                    var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                    if (doc.RootElement.TryGetProperty("Policy", out var policy)
                        && policy.TryGetProperty("IsAdministrator", out var isAdmin))
                        return isAdmin.GetBoolean();
                }
            }
            catch { }
            return false;
        }

        // ============================================================
        // POST /JellyDoot/recommend
        // ============================================================

        [HttpPost("recommend")]
        [ProducesResponseType(typeof(RecommendResponse), 200)]
        public async Task<IActionResult> Recommend([FromBody] RecommendRequest req)
        {
            var callerId = GetCallerId();
            if (callerId is null)
                return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

            if (string.IsNullOrWhiteSpace(req.ItemId))
                return BadRequest(new ErrorResponse { Error = "Missing itemId" });

            var config = Config;

            // Limits apply only when positive. The HasRecommended check lets a call through when
            // the caller already recommended this item, since the toggle would then remove the
            // vote. For example, with a limit of 10 and 10 stored votes, a user can still withdraw
            // an existing vote but cannot add a new one.
            if (config.GlobalRecommendationLimit > 0
                && !Db.HasRecommended(callerId, req.ItemId)
                && Db.CountRecommendations() >= config.GlobalRecommendationLimit)
                return StatusCode(403, new ErrorResponse { Error = "Global recommendation limit reached" });

            // Counts only this caller's rows: with a limit of 3 and 3 existing votes, a fourth
            // distinct item is refused, but toggling one of the three still passes.
            if (config.PerUserRecommendationLimit > 0
                && !Db.HasRecommended(callerId, req.ItemId)
                && Db.CountRecommendationsByUser(callerId) >= config.PerUserRecommendationLimit)
                return StatusCode(403, new ErrorResponse { Error = "User recommendation limit reached" });

            // The username is resolved before the toggle so it can be stored with the
            // recommendation row. The status and count from the database are logged and returned
            // unchanged.
            var username = await ResolveUsernameAsync(callerId);
            var (status, count) = Db.ToggleRecommendation(callerId, req.ItemId, username);
            _logger.LogInformation("[JellyDoot] {Status} | user={User} item={Item}", status, username, req.ItemId);

            return Ok(new RecommendResponse { Status = status, RecommendationCount = count });
        }

        [HttpGet("recommendations")]
        public IActionResult GetAllRecommendations()
            => Ok(Db.GetAllRecommendations());

        [HttpGet("recommendations/{itemId}")]
        public IActionResult GetRecommendationsForItem(string itemId)
            => Ok(Db.GetRecommendationsForItem(itemId));

        [HttpGet("recommendations/{itemId}/count")]
        public IActionResult GetRecommendationCount(string itemId)
            => Ok(new { count = Db.CountRecommendationsForItem(itemId) });

        /// <summary>
        /// userId comes from the route rather than the claims and is passed as given, so it only
        /// matches stored votes when written in the same form GetCallerId produces.
        /// </summary>
        [HttpGet("recommendations/{itemId}/hasVoted/{userId}")]
        public IActionResult HasVoted(string itemId, string userId)
            => Ok(new { voted = Db.HasRecommended(userId, itemId) });

        // ============================================================
        // POST /JellyDoot/comments
        // ============================================================

        [HttpPost("comments")]
        [ProducesResponseType(typeof(Comment), 200)]
        public async Task<IActionResult> AddComment([FromBody] AddCommentRequest req)
        {
            var callerId = GetCallerId();
            if (callerId is null)
                return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

            // Whitespace-only text is rejected here, and the accepted text is trimmed before it is
            // stored.
            if (string.IsNullOrWhiteSpace(req.ItemId) || string.IsNullOrWhiteSpace(req.Comment))
                return BadRequest(new ErrorResponse { Error = "Missing itemId or comment" });

            var username = await ResolveUsernameAsync(callerId);
            var comment = Db.AddComment(callerId, req.ItemId, username, req.Comment.Trim());
            return Ok(comment);
        }

        [HttpGet("comments/{itemId}")]
        public IActionResult GetComments(string itemId)
            => Ok(Db.GetCommentsForItem(itemId));

        [HttpPut("comments/{id:int}")]
        public async Task<IActionResult> EditComment(int id, [FromBody] EditCommentRequest req)
        {
            var callerId = GetCallerId();
            if (callerId is null)
                return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

            if (string.IsNullOrWhiteSpace(req.Comment))
                return BadRequest(new ErrorResponse { Error = "Missing comment text" });

            // Check admin settings
            if (!Config.AllowCommentEditing && !await IsAdminAsync(callerId))
                return StatusCode(403, new ErrorResponse { Error = "Comment editing is disabled" });

            var existing = Db.GetComment(id);
            if (existing is null)
                return NotFound(new ErrorResponse { Error = "Comment not found" });

            // Ownership compares the stored UserId with the normalised caller ID. The admin lookup
            // runs only for non-owners, so owners cause no network call.
            if (existing.UserId != callerId && !await IsAdminAsync(callerId))
                return StatusCode(403, new ErrorResponse { Error = "You can only edit your own comments" });

            Db.EditComment(id, req.Comment.Trim());
            return Ok(new StatusResponse { Status = "comment edited" });
        }

        [HttpDelete("comments/{id:int}")]
        public async Task<IActionResult> DeleteComment(int id)
        {
            var callerId = GetCallerId();
            if (callerId is null)
                return Unauthorized(new ErrorResponse { Error = "Not authenticated" });

            // As with editing, admins bypass this setting, and the check comes before the
            // existence lookup.
            if (!Config.AllowCommentDeletion && !await IsAdminAsync(callerId))
                return StatusCode(403, new ErrorResponse { Error = "Comment deletion is disabled" });

            var existing = Db.GetComment(id);
            if (existing is null)
                return NotFound(new ErrorResponse { Error = "Comment not found" });

            if (existing.UserId != callerId && !await IsAdminAsync(callerId))
                return StatusCode(403, new ErrorResponse { Error = "You can only delete your own comments" });

            // The boolean result is not needed here because existence was already checked; the
            // admin variant below relies on it for its 404.
            Db.DeleteComment(id);
            return Ok(new StatusResponse { Status = "comment deleted" });
        }

        // ============================================================
        // Admin endpoints
        // ============================================================

        [HttpGet("admin/comments")]
        public async Task<IActionResult> AdminGetAllComments()
        {
            var callerId = GetCallerId();
            if (callerId is null)
                return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
            if (!await IsAdminAsync(callerId))
                return StatusCode(403, new ErrorResponse { Error = "Moderator access required" });

            return Ok(Db.GetAllComments());
        }

        [HttpDelete("admin/comments/{id:int}")]
        public async Task<IActionResult> AdminDeleteComment(int id)
        {
            var callerId = GetCallerId();
            if (callerId is null)
                return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
            if (!await IsAdminAsync(callerId))
                return StatusCode(403, new ErrorResponse { Error = "Moderator access required" });

            // With no prior lookup, a false return is the only sign that the ID did not exist.
            var success = Db.DeleteComment(id);
            if (!success)
                return NotFound(new ErrorResponse { Error = "Comment not found" });

            return Ok(new StatusResponse { Status = "comment deleted" });
        }

        [HttpDelete("admin/comments/user/{targetUserId}")]
        public async Task<IActionResult> AdminDeleteUserComments(string targetUserId)
        {
            var callerId = GetCallerId();
            if (callerId is null)
                return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
            if (!await IsAdminAsync(callerId))
                return StatusCode(403, new ErrorResponse { Error = "Moderator access required" });

            // targetUserId is passed as given, and the number of deleted comments is returned to
            // the caller.
            var deleted = Db.DeleteCommentsByUser(targetUserId);
            return Ok(new { status = "comments deleted for user", count = deleted });
        }

        [HttpGet("admin/settings")]
        public async Task<IActionResult> AdminGetSettings()
        {
            var callerId = GetCallerId();
            if (callerId is null)
                return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
            if (!await IsAdminAsync(callerId))
                return StatusCode(403, new ErrorResponse { Error = "Moderator access required" });

            // Returns only the limit, permission and admin-list settings; the button label and
            // icon are left out.
            var config = Config;
            return Ok(new
            {
                GlobalRecommendationLimit = config.GlobalRecommendationLimit,
                PerUserRecommendationLimit = config.PerUserRecommendationLimit,
                AllowCommentEditing = config.AllowCommentEditing,
                AllowCommentDeletion = config.AllowCommentDeletion,
                AdminUserIds = config.AdminUserIds
            });
        }

        /// <summary>
        /// Unlike the other admin endpoints, a non-admin gets 200 with isAdmin false instead of a
        /// 403.
        /// </summary>
        [HttpGet("admin/check")]
        public async Task<IActionResult> AdminCheck()
        {
            var callerId = GetCallerId();
            if (callerId is null)
                return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
            var isAdmin = await IsAdminAsync(callerId);
            return Ok(new { isAdmin });
        }

        // ============================================================
        // Community endpoint
        // ============================================================

        [HttpGet("community")]
        public IActionResult GetCommunityData(
            [FromQuery] string sort = "popular",
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 24)
        {
            // Loads every recommendation and groups it by item in memory on each request. count is
            // the number of rows, recommenders holds the distinct usernames in row order, and
            // latestTs is the newest timestamp in the group.
            var all = Db.GetAllRecommendations()
                .GroupBy(r => r.ItemId)
                .Select(g => new
                {
                    itemId = g.Key,
                    count = g.Count(),
                    recommenders = g.Select(r => r.Username).Distinct().ToList(),
                    latestTs = g.Max(r => r.Timestamp)
                })
                .ToList();

            // "az" sorts by item ID, and "user" sorts by the first recommender's name. Any other
            // value, including the default "popular", sorts by count and then by newest vote, so A
            // (3 votes), B (3, newer) and C (5) come out as C, B, A.
            var sorted = sort switch
            {
                "az" => all.OrderBy(x => x.itemId).ToList(),
                "user" => all.OrderBy(x => x.recommenders.FirstOrDefault() ?? "").ToList(),
                _ => all.OrderByDescending(x => x.count).ThenByDescending(x => x.latestTs).ToList()
            };

            var total = sorted.Count;
            // total is counted before paging. Page 2 with size 24 skips 24 and takes items 25–48.
            // A page of 0 or less gives a non-positive skip, which Skip treats as zero, and a
            // non-positive pageSize makes Take return nothing.
            var items = sorted.Skip((page - 1) * pageSize).Take(pageSize).ToList();

            return Ok(new
            {
                total,
                page,
                pageSize,
                items
            });
        }

        // ============================================================
        // GET /JellyDoot/client-config — returns UI text/icon settings
        // ============================================================

        [HttpGet("client-config")]
        [AllowAnonymous]
        public IActionResult GetClientConfig()
        {
            // Open to anonymous callers. It uses the same default fallback as Config and exposes
            // only the button label and icon.
            var config = Plugin.Instance?.Configuration ?? new PluginConfiguration();
            return Ok(new
            {
                label = config.CommunityButtonLabel,
                icon = config.CommunityButtonIcon
            });
        }
    }
}
