/*
 * Tests the recommend toggle, the read endpoints for recommendations, the global and per-user
 * limits, and the checks on sign-in and input. Each limit is set relative to what earlier tests
 * left on the shared host: the test counts the existing recommendations first, then leaves room
 * for exactly one more.
 */
using System.Net;
using System.Net.Http.Json;

namespace JellyDoot.Tests;

public class RecommendationTests(HostFixture host) : HostTests(host)
{
    [Fact]
    public async Task Recommend_toggles_on_and_off_with_the_count_and_the_username()
    {
        var item = NewItem();
        var on = await HostFixture.Json(await Host.Recommend("alice", item));
        // The first call for an item adds the user's recommendation and reports the new total of
        // 1.
        Assert.Equal(("recommended", 1), ((string)on["Status"]!, (int)on["RecommendationCount"]!));
        await Host.Recommend("bob", item);

        var recs = await Host.Get("bob", $"/JellyDoot/recommendations/{item}");
        Assert.Equal(["alice", "bob"], recs.AsArray().Select(r => (string)r!["Username"]!).Order());

        // When alice calls again she takes her recommendation back, so the status is unrecommended
        // and the count drops from 2 to 1, leaving bob's.
        var off = await HostFixture.Json(await Host.Recommend("alice", item));
        Assert.Equal(("unrecommended", 1), ((string)off["Status"]!, (int)off["RecommendationCount"]!));
    }

    [Fact]
    public async Task Reads_give_all_recommendations_by_item_the_count_and_hasVoted()
    {
        var item = NewItem();
        await Host.Recommend("admin", item);
        var adminId = Host.Users["admin"].Id;

        var all = await Host.Get("bob", "/JellyDoot/recommendations");
        // The full list is only checked to contain this entry, because other tests add entries of
        // their own.
        Assert.Contains(all.AsArray(), r => (string)r!["ItemId"]! == item && (string)r["UserId"]! == adminId);
        Assert.Single((await Host.Get("bob", $"/JellyDoot/recommendations/{item}")).AsArray());
        Assert.Equal(1, (int)(await Host.Get("bob", $"/JellyDoot/recommendations/{item}/count"))["count"]!);
        Assert.True((bool)(await Host.Get("bob", $"/JellyDoot/recommendations/{item}/hasVoted/{adminId}"))["voted"]!);
        // hasVoted takes the user id from the path, so a signed-in caller can ask about another
        // user, as bob does about admin here.
        Assert.False((bool)(await Host.Get("bob", $"/JellyDoot/recommendations/{item}/hasVoted/{Host.Users["bob"].Id}"))["voted"]!);
    }

    [Fact]
    public async Task Global_limit_blocks_new_recommendations_but_not_taking_one_back()
    {
        var total = (await Host.Get("bob", "/JellyDoot/recommendations")).AsArray().Count;
        // The limit is one above the current total. For example, with 12 existing recommendations
        // the limit is 13: alice's new one makes 13, and bob's would make 14, so it is refused.
        await Host.Configure(c => c.GlobalRecommendationLimit = total + 1);
        var mine = NewItem();

        Assert.Equal(HttpStatusCode.OK, (await Host.Recommend("alice", mine)).StatusCode);
        await AssertError(HttpStatusCode.Forbidden, "Global recommendation limit reached", await Host.Recommend("bob", NewItem()));
        // Alice can still take back her recommendation at the limit, so removing one is not held
        // back by the limit.
        Assert.Equal(HttpStatusCode.OK, (await Host.Recommend("alice", mine)).StatusCode);
    }

    [Fact]
    public async Task Per_user_limit_blocks_new_recommendations_but_not_taking_one_back()
    {
        var aliceId = Host.Users["alice"].Id;
        // Only alice's existing recommendations are counted, since the per-user limit applies to
        // each user separately.
        var count = (await Host.Get("bob", "/JellyDoot/recommendations")).AsArray().Count(r => (string)r!["UserId"]! == aliceId);
        await Host.Configure(c => c.PerUserRecommendationLimit = count + 1);
        var (mine, other) = (NewItem(), NewItem());

        Assert.Equal(HttpStatusCode.OK, (await Host.Recommend("alice", mine)).StatusCode);
        await AssertError(HttpStatusCode.Forbidden, "User recommendation limit reached", await Host.Recommend("alice", other));
        Assert.Equal(HttpStatusCode.OK, (await Host.Recommend("alice", mine)).StatusCode);
        // Taking back mine puts alice under her limit again, so other now succeeds.
        Assert.Equal(HttpStatusCode.OK, (await Host.Recommend("alice", other)).StatusCode);
    }

    [Fact]
    public async Task Reading_and_recommending_need_a_signed_in_caller_and_recommending_an_item()
    {
        // Each read endpoint refuses an anonymous client with 401.
        foreach (var url in new[] { "recommendations", "community", "comments/" + NewItem() })
            Assert.Equal(HttpStatusCode.Unauthorized, (await Host.Client().GetAsync("/JellyDoot/" + url)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Host.Client().PostAsJsonAsync("/JellyDoot/recommend", new { itemId = NewItem() })).StatusCode);
        // An itemId of a single space counts as missing.
        await AssertError(HttpStatusCode.BadRequest, "Missing itemId",
            await Host.Client("alice").PostAsJsonAsync("/JellyDoot/recommend", new { itemId = " " }));
    }
}
