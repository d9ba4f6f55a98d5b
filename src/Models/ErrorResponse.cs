/*
 * JSON body for a failed call; tests compare its Error text exactly.
 */
namespace JellyDoot.Models
{
    public class ErrorResponse
    {
        public string Error { get; set; } = string.Empty;
    }
}
