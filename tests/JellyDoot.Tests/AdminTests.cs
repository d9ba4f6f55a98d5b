using System.Net;

namespace JellyDoot.Tests;

public class AdminTests(HostFixture host) : HostTests(host)
{
    [Fact]
    public async Task Admin_lists_and_deletes_comments_and_reads_the_settings()
    {
        var (one, two) = (await Host.AddComment("bob", NewItem(), "one"), await Host.AddComment("bob", NewItem(), "two"));
        var admin = Host.Client("admin");

        var all = (await Host.Get("admin", "/JellyDoot/admin/comments")).AsArray();
        Assert.Contains(all, c => (int)c!["Id"]! == one);
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/JellyDoot/admin/comments/{one}")).StatusCode);
        // Deleting the same id again gives 404, which shows the first delete removed the comment.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/JellyDoot/admin/comments/{one}")).StatusCode);

        var deleted = await HostFixture.Json(await admin.DeleteAsync($"/JellyDoot/admin/comments/user/{Host.Users["bob"].Id}"));
        // The assertion is >= 1 rather than == 1 because earlier tests on the shared host may have
        // left other comments by bob, and the call removes all of them.
        Assert.True((int)deleted["count"]! >= 1);
        Assert.DoesNotContain((await Host.Get("admin", "/JellyDoot/admin/comments")).AsArray(), c => (int)c!["Id"]! == two);

        // Configure posts the default settings with only this change, so the value read back is 7.
        await Host.Configure(c => c.PerUserRecommendationLimit = 7);
        Assert.Equal(7, (int)(await Host.Get("admin", "/JellyDoot/admin/settings"))["PerUserRecommendationLimit"]!);
    }

    [Fact]
    public async Task Admins_come_from_the_server_policy_or_the_AdminUserIds_setting()
    {
        Assert.True((bool)(await Host.Get("admin", "/JellyDoot/admin/check"))["isAdmin"]!);
        Assert.False((bool)(await Host.Get("bob", "/JellyDoot/admin/check"))["isAdmin"]!);
        Assert.Equal(HttpStatusCode.Forbidden, (await Host.Client("bob").GetAsync("/JellyDoot/admin/comments")).StatusCode);
        // A request with no token fails at sign-in with 401, while bob's valid token on an
        // admin-only route gives 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Host.Client().GetAsync("/JellyDoot/admin/check")).StatusCode);

        // The list has spaces around its entries and bob's id in upper case, so the test expects
        // the check to trim each entry and compare ids case-insensitively. Alice is still not
        // listed.
        await Host.Configure(c => c.AdminUserIds = "someone, " + Host.Users["bob"].Id.ToUpperInvariant() + " ");
        Assert.True((bool)(await Host.Get("bob", "/JellyDoot/admin/check"))["isAdmin"]!);
        Assert.Equal(HttpStatusCode.OK, (await Host.Client("bob").GetAsync("/JellyDoot/admin/settings")).StatusCode);
        Assert.False((bool)(await Host.Get("alice", "/JellyDoot/admin/check"))["isAdmin"]!);
    }
}
