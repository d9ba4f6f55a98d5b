namespace JellyDoot.Models
{
    /// <summary>
    /// One user's recommendation of one item; Timestamp is in Unix seconds.
    /// </summary>
    public class Recommendation
    {
        public int Id { get; set; }

        public string UserId { get; set; } = string.Empty;

        public string ItemId { get; set; } = string.Empty;

        public string Username { get; set; } = string.Empty;

        public long Timestamp { get; set; }
    }
}
