using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using JellyDoot;
using JellyDoot.Configuration;
using JellyfinHost;
using Microsoft.AspNetCore.Builder;

namespace JellyDoot.Tests;

/// <summary>
/// Starts the stand-in host through its own start code on a loopback port with a fresh data folder,
/// stops it and starts it again on the same folder, as a restart, and keeps the second one running.
/// Plugin.Instance is static, so all tests share this one host.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "jellydoot-tests-" + Guid.NewGuid().ToString("N"));
    public Dictionary<string, User> Users { get; } =
        JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")))!
            .ToDictionary(u => u.Name);
    private WebApplication _app = null!;
    private readonly Dictionary<string, HttpClient> _clients = new();

    public async Task InitializeAsync()
    {
        string[] args = ["--datadir", DataDir, "--urls", "http://127.0.0.1:0"];
        await using (var first = Program.Build(args)) { await first.StartAsync(); await first.StopAsync(); }
        _app = Program.Build(args);
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(DataDir, true);
    }

    /// <summary>A client signed in as the named user from users.json, or anonymous for null.</summary>
    public HttpClient Client(string? user = null)
    {
        var key = user ?? "";
        if (_clients.TryGetValue(key, out var client)) return client;
        client = new HttpClient { BaseAddress = new Uri(_app.Urls.First()) };
        if (user is not null)
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"MediaBrowser Token=\"{Users[user].Token}\"");
        return _clients[key] = client;
    }

    /// <summary>Saves the default settings with the given changes, as the dashboard does.</summary>
    public async Task Configure(Action<PluginConfiguration>? change = null)
    {
        var config = new PluginConfiguration();
        change?.Invoke(config);
        var res = await Client("admin").PostAsJsonAsync($"/Plugins/{Plugin.Instance!.Id}/Configuration", config);
        res.EnsureSuccessStatusCode();
    }

    public Task<HttpResponseMessage> Recommend(string user, string itemId)
        => Client(user).PostAsJsonAsync("/JellyDoot/recommend", new { itemId });

    public async Task<int> AddComment(string user, string itemId, string text)
    {
        var res = await Client(user).PostAsJsonAsync("/JellyDoot/comments", new { itemId, comment = text });
        return (int)(await Json(res))["Id"]!;
    }

    public async Task<JsonNode> Get(string? user, string url)
        => (await Client(user).GetFromJsonAsync<JsonNode>(url))!;

    public static async Task<JsonNode> Json(HttpResponseMessage res)
        => (await res.Content.ReadFromJsonAsync<JsonNode>())!;
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>;

/// <summary>Each test starts from the default settings.</summary>
[Collection("host")]
public abstract class HostTests(HostFixture host) : IAsyncLifetime
{
    protected HostFixture Host { get; } = host;

    protected static string NewItem() => Guid.NewGuid().ToString("N");

    /// <summary>Checks an API error: its status and the Error text of its body.</summary>
    protected static async Task AssertError(HttpStatusCode status, string error, HttpResponseMessage res)
    {
        Assert.Equal(status, res.StatusCode);
        Assert.Equal(error, (string)(await HostFixture.Json(res))["Error"]!);
    }

    public Task InitializeAsync() => Host.Configure();

    public Task DisposeAsync() => Task.CompletedTask;
}
