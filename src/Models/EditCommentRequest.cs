namespace JellyDoot.Models
{
    /// <summary>
    /// Body of PUT comments/{id}. Nullable, so a missing value reaches the controller's own check.
    /// </summary>
    public class EditCommentRequest
    {
        public string? Comment { get; set; }
    }
}
