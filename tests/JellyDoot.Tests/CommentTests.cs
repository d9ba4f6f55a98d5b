/*
 * Tests the comment endpoints through signed-in clients: adding comments, listing them by item,
 * editing and deleting them, and the rules on who may change a comment and when. Edit and Delete
 * send PUT and DELETE as the given user. Each test uses a fresh item id, so comments that other
 * tests leave on the shared host do not appear in its lists.
 */
using System.Net;
using System.Net.Http.Json;

namespace JellyDoot.Tests;

public class CommentTests(HostFixture host) : HostTests(host)
{
    /// <summary>
    /// Sends the field as lower-case comment. The host reads JSON property names
    /// case-insensitively, so it still fills EditCommentRequest.Comment.
    /// </summary>
    private Task<HttpResponseMessage> Edit(string user, int id, string text)
        => Host.Client(user).PutAsJsonAsync($"/JellyDoot/comments/{id}", new { comment = text });

    private Task<HttpResponseMessage> Delete(string user, int id)
        => Host.Client(user).DeleteAsync($"/JellyDoot/comments/{id}");

    [Fact]
    public async Task Comments_are_added_trimmed_with_the_username_and_listed_by_item()
    {
        var item = NewItem();
        await Host.AddComment("alice", item, "  great film ");
        await Host.AddComment("bob", item, "agreed");

        var list = (await Host.Get("bob", $"/JellyDoot/comments/{item}")).AsArray();
        // Both lists are sorted before comparing, so the result order does not matter. The spaces
        // around the first text are expected to be trimmed away.
        Assert.Equal(["alice: great film", "bob: agreed"],
            list.Select(c => $"{c!["Username"]}: {c["Text"]}").Order());
    }

    [Fact]
    public async Task Owner_edits_and_deletes_a_comment()
    {
        var item = NewItem();
        var id = await Host.AddComment("alice", item, "first");

        Assert.Equal(HttpStatusCode.OK, (await Edit("alice", id, " changed ")).StatusCode);
        // Bob reads the item, which shows that other users see the edit, and the saved text is
        // trimmed.
        Assert.Equal("changed", (string)(await Host.Get("bob", $"/JellyDoot/comments/{item}"))[0]!["Text"]!);
        Assert.Equal(HttpStatusCode.OK, (await Delete("alice", id)).StatusCode);
        Assert.Empty((await Host.Get("bob", $"/JellyDoot/comments/{item}")).AsArray());
    }

    [Fact]
    public async Task Only_the_owner_or_an_admin_may_edit_or_delete()
    {
        var id = await Host.AddComment("alice", NewItem(), "mine");

        await AssertError(HttpStatusCode.Forbidden, "You can only edit your own comments", await Edit("bob", id, "hijacked"));
        await AssertError(HttpStatusCode.Forbidden, "You can only delete your own comments", await Delete("bob", id));
        // The admin succeeds where bob failed, so owning the comment is not the only way to change
        // it.
        Assert.Equal(HttpStatusCode.OK, (await Edit("admin", id, "moderated")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Delete("admin", id)).StatusCode);
    }

    [Fact]
    public async Task Editing_and_deletion_switched_off_stop_owners_but_not_admins()
    {
        // A tuple assignment switches both settings off in one call. The next test's
        // InitializeAsync restores the defaults.
        await Host.Configure(c => (c.AllowCommentEditing, c.AllowCommentDeletion) = (false, false));
        var id = await Host.AddComment("alice", NewItem(), "mine");

        await AssertError(HttpStatusCode.Forbidden, "Comment editing is disabled", await Edit("alice", id, "changed"));
        await AssertError(HttpStatusCode.Forbidden, "Comment deletion is disabled", await Delete("alice", id));
        Assert.Equal(HttpStatusCode.OK, (await Edit("admin", id, "moderated")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Delete("admin", id)).StatusCode);
    }

    [Fact]
    public async Task Missing_text_unknown_ids_and_no_sign_in_are_refused()
    {
        await AssertError(HttpStatusCode.BadRequest, "Missing itemId or comment",
            await Host.Client("alice").PostAsJsonAsync("/JellyDoot/comments", new { itemId = NewItem(), comment = " " }));
        var id = await Host.AddComment("alice", NewItem(), "mine");
        await AssertError(HttpStatusCode.BadRequest, "Missing comment text", await Edit("alice", id, ""));
        // int.MaxValue is used as an id that no comment is expected to have.
        await AssertError(HttpStatusCode.NotFound, "Comment not found", await Edit("alice", int.MaxValue, "text"));
        await AssertError(HttpStatusCode.NotFound, "Comment not found", await Delete("alice", int.MaxValue));
        // With no token at all, the request is refused with 401 before any ownership check could
        // give 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Host.Client().DeleteAsync($"/JellyDoot/comments/{id}")).StatusCode);
    }
}
