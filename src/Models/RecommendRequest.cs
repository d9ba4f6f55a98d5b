namespace JellyDoot.Models
{
    /// <summary>
    /// Body of POST recommend. Nullable, so a missing value reaches the controller's own check.
    /// </summary>
    public class RecommendRequest
    {
        public string? ItemId { get; set; }
    }
}
