namespace JellyDoot.Models
{
    /// <summary>
    /// A user's comment on an item; Timestamp is in Unix seconds.
    /// </summary>
    public class Comment
    {
        public int Id { get; set; }

        public string UserId { get; set; } = string.Empty;

        public string ItemId { get; set; } = string.Empty;

        public string Username { get; set; } = string.Empty;

        public string Text { get; set; } = string.Empty;

        public long Timestamp { get; set; }
    }
}
