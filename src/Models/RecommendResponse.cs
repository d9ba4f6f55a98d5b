namespace JellyDoot.Models
{
    /// <summary>
    /// Status is "recommended" or "unrecommended"; RecommendationCount is the item's new total.
    /// </summary>
    public class RecommendResponse
    {
        public string Status { get; set; } = string.Empty;

        public int RecommendationCount { get; set; }
    }
}
