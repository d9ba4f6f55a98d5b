/*
 * JSON response body that holds a single Status string.
 */
namespace JellyDoot.Models
{
    public class StatusResponse
    {
        public string Status { get; set; } = string.Empty;
    }
}
