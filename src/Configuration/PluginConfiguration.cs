using MediaBrowser.Model.Plugins;

namespace JellyDoot.Configuration
{
    /// <summary>
    /// Limits of zero or below mean unlimited, because the controller only enforces a limit when it
    /// is greater than zero. AdminUserIds entries are trimmed and matched case-insensitively
    /// against the caller id.
    /// </summary>
    public class PluginConfiguration : BasePluginConfiguration
    {
        /// <summary>
        /// Maximum total recommendations across all users (0 = unlimited)
        /// </summary>
        public int GlobalRecommendationLimit { get; set; }

        /// <summary>
        /// Maximum recommendations per user (0 = unlimited)
        /// </summary>
        public int PerUserRecommendationLimit { get; set; }

        /// <summary>
        /// Comma-separated Jellyfin user IDs that have admin/moderation access.
        /// </summary>
        public string AdminUserIds { get; set; } = string.Empty;

        /// <summary>
        /// Whether users can edit their own comments (admins can always).
        /// </summary>
        public bool AllowCommentEditing { get; set; } = true;

        /// <summary>
        /// Whether users can delete their own comments (admins can always).
        /// </summary>
        public bool AllowCommentDeletion { get; set; } = true;

        /// <summary>
        /// Label text for the side menu community button.
        /// </summary>
        public string CommunityButtonLabel { get; set; } = "Community Picks";

        /// <summary>
        /// Emoji/icon for the side menu community button.
        /// </summary>
        public string CommunityButtonIcon { get; set; } = "⭐";
    }
}
