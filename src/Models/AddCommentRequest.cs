namespace JellyDoot.Models
{
    /// <summary>
    /// Body of POST comments. Nullable, so missing values reach the controller's own check.
    /// </summary>
    public class AddCommentRequest
    {
        public string? ItemId { get; set; }

        public string? Comment { get; set; }
    }
}
