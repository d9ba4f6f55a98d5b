// Stand-in for the Jellyfin server's users: a fixed list read from users.json.
using System.Text.Json;

namespace JellyfinHost;

public record User(string Id, string Name, string Token, bool IsAdministrator);

public class Users(IReadOnlyList<User> all)
{
    public static Users Load(string file)
        => new(JsonSerializer.Deserialize<List<User>>(File.ReadAllText(file))!);

    public User? ByToken(string token) => all.FirstOrDefault(u => u.Token == token);

    /// <summary>Takes an id with or without hyphens, as Jellyfin does.</summary>
    public User? ById(string id)
        => Guid.TryParse(id, out var guid) ? all.FirstOrDefault(u => Guid.Parse(u.Id) == guid) : null;
}
