/*
 * Tests the community list, which groups recommendations by item, in each of its three sort orders
 * and across pages. It also tests the client config behind the community button. The item ids in
 * each test share a fresh prefix, so the test can filter out items that other tests left on the
 * shared host.
 */
namespace JellyDoot.Tests;

public class CommunityTests(HostFixture host) : HostTests(host)
{
    /// <summary>
    /// pageSize=1000 is meant to bring the whole list back on one page; the query adds the sort.
    /// Only the item ids are returned, in the order given.
    /// </summary>
    private async Task<List<string>> ItemIds(string query)
        => (await Host.Get("bob", "/JellyDoot/community?pageSize=1000&" + query))["items"]!.AsArray()
            .Select(i => (string)i!["itemId"]!).ToList();

    [Fact]
    public async Task Community_sorts_by_popularity_item_and_recommender_and_pages()
    {
        var prefix = NewItem();
        // Item 3 gets two recommenders and the others one each, which gives the popular sort a
        // clear first item. The suffixes 1, 2 and 3 set the az order.
        var (byBob, byAlice, byTwo) = (prefix + "1", prefix + "2", prefix + "3");
        await Host.Recommend("bob", byBob);
        await Host.Recommend("alice", byAlice);
        await Host.Recommend("alice", byTwo);
        await Host.Recommend("admin", byTwo);

        List<string> Mine(List<string> ids) => ids.Where(id => id.StartsWith(prefix)).ToList();
        var popular = Mine(await ItemIds("sort=popular"));
        Assert.Equal(byTwo, popular[0]);
        Assert.Equal([byBob, byAlice, byTwo], Mine(await ItemIds("sort=az")));
        var byUser = Mine(await ItemIds("sort=user"));
        // Only alice's and bob's single items are compared; the test expects alice's item ahead of
        // bob's, following the order of the recommenders' names.
        Assert.True(byUser.IndexOf(byAlice) < byUser.IndexOf(byBob));

        var all = await ItemIds("sort=az");
        var page = await Host.Get("bob", "/JellyDoot/community?sort=az&page=2&pageSize=1");
        // total counts every item, not just the page. Page 2 with pageSize 1 must give all[1], the
        // second item of the full az list, so pages are numbered from 1.
        Assert.Equal(all.Count, (int)page["total"]!);
        Assert.Equal(all[1], (string)page["items"]![0]!["itemId"]!);
        var recommenders = (await Host.Get("bob", "/JellyDoot/community?pageSize=1000"))["items"]!.AsArray()
            .Single(i => (string)i!["itemId"]! == byTwo)!["recommenders"]!.AsArray().Select(n => (string)n!);
        // Recommenders are given as usernames, and their order is not asserted.
        Assert.Equal(["admin", "alice"], recommenders.Order());
    }

    [Fact]
    public async Task Client_config_gives_the_button_label_and_icon_from_the_settings()
    {
        await Host.Configure(c => (c.CommunityButtonLabel, c.CommunityButtonIcon) = ("Our picks", "🎬"));
        // A null user gives an anonymous client, so this endpoint needs no sign-in.
        var config = await Host.Get(null, "/JellyDoot/client-config");
        Assert.Equal(("Our picks", "🎬"), ((string)config["label"]!, (string)config["icon"]!));
    }
}
