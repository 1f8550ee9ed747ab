/*
 * Drives the /api/Comment endpoints over HTTP, covering comment descriptors, the mark-banded texts
 * under them, and comment types. Most answers are an envelope whose "data" and "message"
 * properties the helpers and assertions read. Descriptor creates a descriptor keyed by year, term,
 * class and comment type, and Text attaches a text with a min and max mark to a descriptor id.
 * ByMark then looks up a comment by those keys plus a mark. Each test uses a fresh class name from
 * ApiFixture.Unique, so lookups by class find only that test's rows even though the database is
 * shared.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SchoolEasy.Api.Tests;

[Collection("api")]
public class CommentTests(ApiFixture api)
{
    /// <summary>
    /// Sends a GET and returns only the "data" property of the envelope; it does not check the
    /// status code.
    /// </summary>
    private async Task<JsonElement> Data(string url) =>
        (await ApiFixture.Json(await api.Client.GetAsync(url))).GetProperty("data");

    /// <summary>
    /// Asserts a 201 and returns the new row's id, which the create endpoints put in "data" as an
    /// integer.
    /// </summary>
    private async Task<int> Created(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await ApiFixture.Json(response)).GetProperty("data").GetInt32();
    }

    private async Task<int> Descriptor(string @class, string commentType = "Class Teacher", int academicYear = 2025, string term = "Term 1") =>
        await Created(await api.Client.PostAsJsonAsync("/api/Comment", new { academicYear, term, @class, commentType }));

    private async Task<int> Text(int commentDescriptorId, decimal minMark, decimal maxMark, string commentText = "Comment") =>
        await Created(await api.Client.PostAsJsonAsync("/api/Comment/texts", new { commentDescriptorId, commentText, minMark, maxMark }));

    /// <summary>
    /// Returns the texts of a descriptor in the order the server lists them.
    /// </summary>
    private async Task<List<string>> Texts(int descriptorId) =>
        (await Data($"/api/Comment/{descriptorId}/texts")).EnumerateArray().Select(t => t.GetProperty("commentText").GetString()!).ToList();

    /// <summary>
    /// Year and term are fixed to 2025, Term 1, matching the defaults in Descriptor, so only class,
    /// comment type and mark vary.
    /// </summary>
    private Task<HttpResponseMessage> ByMark(string @class, decimal mark, string commentType = "Class Teacher") =>
        api.Client.PostAsJsonAsync("/api/Comment/get-by-mark", new { academicYear = 2025, term = "Term 1", @class, commentType, mark });

    [Fact]
    public async Task Descriptors_are_created_filtered_updated_and_fetched()
    {
        var @class = ApiFixture.Unique("S");
        var id = await Descriptor(@class);
        await Descriptor(@class, "Head Teacher");

        // With all four keys given, only the Class Teacher descriptor matches; with class alone
        // (next line) both descriptors of this class are returned.
        var list = await Data($"/api/Comment?academicYear=2025&term=Term%201&class={@class}&commentType=Class%20Teacher");
        Assert.Equal(id, Assert.Single(list.EnumerateArray()).GetProperty("commentDescriptorId").GetInt32());
        Assert.Equal(2, (await Data($"/api/Comment?class={@class}")).GetArrayLength());

        // The update moves the descriptor to 2026, Term 2. The id appears both in the route and in
        // the body.
        var update = await api.Client.PutAsJsonAsync($"/api/Comment/{id}", new
        {
            commentDescriptorId = id, academicYear = 2026, term = "Term 2", @class, commentType = "Class Teacher", isActive = true
        });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        var fetched = await Data($"/api/Comment/{id}");
        Assert.Equal(2026, fetched.GetProperty("academicYear").GetInt32());
        Assert.Equal("Term 2", fetched.GetProperty("term").GetString());

        // One active descriptor per year, term, class and comment type.
        var duplicate = await api.Client.PostAsJsonAsync("/api/Comment", new { academicYear = 2026, term = "Term 2", @class, commentType = "Class Teacher" });
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        Assert.Contains("already exists", (await ApiFixture.Json(duplicate)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Texts_are_added_listed_updated_and_found_by_mark()
    {
        var @class = ApiFixture.Unique("S");
        var id = await Descriptor(@class);
        await Text(id, 50, 100, "Good");
        var weak = await Text(id, 0, 49, "Weak");
        // Good was added before Weak, yet Weak is listed first, so the listing does not follow
        // insertion order.
        Assert.Equal(new[] { "Weak", "Good" }, await Texts(id));

        var update = await api.Client.PutAsJsonAsync($"/api/Comment/texts/{weak}", new { commentTextId = weak, commentText = "Try harder", minMark = 0, maxMark = 49 });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        Assert.Equal("Try harder", (await Data($"/api/Comment/texts/{weak}")).GetProperty("commentText").GetString());

        // Both ends of a band are included.
        Assert.Equal("Try harder", (await ApiFixture.Json(await ByMark(@class, 49))).GetProperty("data").GetProperty("commentText").GetString());
        Assert.Equal("Good", (await ApiFixture.Json(await ByMark(@class, 50))).GetProperty("data").GetProperty("commentText").GetString());
        // A mark of 101 lies above every band (0–49 and 50–100), so the lookup fails with 404 and
        // a fixed message.
        var none = await ByMark(@class, 101);
        Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);
        Assert.Equal("No comment found for the given mark range", (await ApiFixture.Json(none)).GetProperty("message").GetString());
        // No Head Teacher descriptor exists for this class, so even a mark inside a band gives
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await ByMark(@class, 60, "Head Teacher")).StatusCode);
    }

    [Fact]
    public async Task Soft_delete_keeps_rows_that_hard_delete_removes()
    {
        var @class = ApiFixture.Unique("S");
        var id = await Descriptor(@class);
        var text = await Text(id, 0, 100);
        // A second text over the same range is kept so that the hard delete of the descriptor at
        // the end can be shown to remove its texts as well.
        var other = await Text(id, 0, 100);
        Assert.True((await Data($"/api/Comment/{id}/exists")).GetBoolean());
        Assert.True((await Data($"/api/Comment/texts/{text}/exists")).GetBoolean());

        // A soft-deleted text is hidden everywhere; a hard delete still removes it.
        Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/api/Comment/texts/{text}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/Comment/texts/{text}")).StatusCode);
        Assert.False((await Data($"/api/Comment/texts/{text}/exists")).GetBoolean());
        // Soft-deleting a text that is already soft-deleted counts as not found.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.DeleteAsync($"/api/Comment/texts/{text}")).StatusCode);
        // softDelete=false still finds the soft-deleted row and removes it, so a repeat of the
        // same call then gives 404.
        Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/api/Comment/texts/{text}?softDelete=false")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.DeleteAsync($"/api/Comment/texts/{text}?softDelete=false")).StatusCode);

        // A soft-deleted descriptor stays readable, inactive, and gives no comment by mark.
        Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/api/Comment/{id}")).StatusCode);
        Assert.False((await Data($"/api/Comment/{id}")).GetProperty("isActive").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await ByMark(@class, 50)).StatusCode);

        // A hard delete removes the descriptor entirely; the check on the other text (below) shows
        // its texts go with it.
        Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/api/Comment/{id}?softDelete=false")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/Comment/{id}")).StatusCode);
        Assert.False((await Data($"/api/Comment/{id}/exists")).GetBoolean());
        Assert.False((await Data($"/api/Comment/texts/{other}/exists")).GetBoolean());
    }

    [Fact]
    public async Task Types_are_managed_and_a_type_in_use_needs_force_to_delete()
    {
        var name = ApiFixture.Unique("Type");
        // Comment types are created at /types and return their new id in "data".
        var id = await Created(await api.Client.PostAsJsonAsync("/api/Comment/types", new { commentType = name }));
        Assert.Contains((await Data("/api/Comment/types")).EnumerateArray(), t => t.GetProperty("commentTypeId").GetInt32() == id);
        var duplicate = await api.Client.PostAsJsonAsync("/api/Comment/types", new { commentType = name });
        // The duplicate message starts with "Error creating comment type: " ahead of the reason,
        // and the test checks the whole string.
        Assert.Equal($"Error creating comment type: Comment type '{name}' already exists", (await ApiFixture.Json(duplicate)).GetProperty("message").GetString());

        var renamed = name + "X";
        Assert.Equal(HttpStatusCode.OK, (await api.Client.PutAsJsonAsync($"/api/Comment/types/{id}", new { commentTypeId = id, commentType = renamed })).StatusCode);
        Assert.Equal(renamed, (await Data($"/api/Comment/types/{id}")).GetProperty("commentType").GetString());
        // The filter options are keyed "CommentTypes" in PascalCase, unlike the camelCase
        // properties elsewhere in these answers.
        Assert.Contains(renamed, (await Data("/api/Comment/filteroptions")).GetProperty("CommentTypes").EnumerateArray().Select(t => t.GetString()));

        // A descriptor that uses the renamed type puts the type in use. A plain delete is then
        // refused with 404 and a fixed message, and only forceDelete=true removes it.
        await Descriptor(ApiFixture.Unique("S"), renamed);
        var refused = await api.Client.DeleteAsync($"/api/Comment/types/{id}");
        Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
        Assert.Equal("Comment type not found or could not be deleted", (await ApiFixture.Json(refused)).GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/api/Comment/types/{id}?forceDelete=true")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/Comment/types/{id}")).StatusCode);
    }

    [Fact]
    public async Task Bulk_insert_update_and_delete_work_on_texts()
    {
        var @class = ApiFixture.Unique("S");
        // Of the four texts, the blank one and the one whose min equals its max are skipped. The
        // count in "data" and in the message is therefore 2.
        var insert = await api.Client.PostAsJsonAsync("/api/Comment/bulk-insert", new
        {
            academicYear = 2025, term = "Term 1", @class, commentType = "Class Teacher",
            comments = new[]
            {
                new { commentText = "Weak", minMark = 0, maxMark = 49 }, new { commentText = "Good", minMark = 50, maxMark = 100 },
                new { commentText = " ", minMark = 0, maxMark = 10 }, new { commentText = "Odd", minMark = 60, maxMark = 60 } // both skipped
            }
        });
        var body = await ApiFixture.Json(insert);
        Assert.Equal(2, body.GetProperty("data").GetInt32());
        Assert.Equal("2 comments inserted successfully", body.GetProperty("message").GetString());

        // The bulk insert creates exactly one descriptor for the year, term, class and type it was
        // given, and its texts are read back through that descriptor.
        var id = Assert.Single((await Data($"/api/Comment?class={@class}")).EnumerateArray()).GetProperty("commentDescriptorId").GetInt32();
        var ids = (await Data($"/api/Comment/{id}/texts")).EnumerateArray().Select(t => t.GetProperty("commentTextId").GetInt32()).ToList();

        // ids[0] is the Weak text and ids[1] the Good text, following the listing order seen in
        // the earlier test.
        var update = await api.Client.PutAsJsonAsync("/api/Comment/bulk-update", new[]
            { new { commentTextId = ids[0], commentText = "Weak!", minMark = 0, maxMark = 49 }, new { commentTextId = ids[1], commentText = "Good!", minMark = 50, maxMark = 100 } });
        Assert.True((await ApiFixture.Json(update)).GetProperty("data").GetBoolean());
        Assert.Equal(new[] { "Weak!", "Good!" }, await Texts(id));

        // All or nothing: an unknown ID leaves every text as it was and answers Ok(false).
        var partial = await api.Client.PutAsJsonAsync("/api/Comment/bulk-update", new[]
            { new { commentTextId = ids[0], commentText = "Changed", minMark = 0, maxMark = 49 }, new { commentTextId = 999999, commentText = "Nope", minMark = 0, maxMark = 49 } });
        Assert.Equal(HttpStatusCode.OK, partial.StatusCode);
        Assert.False((await ApiFixture.Json(partial)).GetProperty("data").GetBoolean());
        Assert.Equal(new[] { "Weak!", "Good!" }, await Texts(id));

        // HttpClient.DeleteAsync cannot carry a body, so the list of ids is sent as JSON content
        // on an explicit DELETE request.
        var delete = new HttpRequestMessage(HttpMethod.Delete, "/api/Comment/bulk-delete") { Content = JsonContent.Create(ids) };
        Assert.True((await ApiFixture.Json(await api.Client.SendAsync(delete))).GetProperty("data").GetBoolean());
        Assert.Empty(await Texts(id));
    }

    [Fact]
    public async Task Copy_periods_copies_texts_once_and_keeps_the_source_type_when_target_is_blank()
    {
        var sourceClass = ApiFixture.Unique("S");
        var source = await Descriptor(sourceClass, "Head Teacher");
        await Text(source, 0, 49, "Weak");
        await Text(source, 50, 100, "Good");
        var targetClass = ApiFixture.Unique("T");
        // The target comment type is an empty string, and the test expects the copied descriptor
        // to take the source type, Head Teacher.
        var copy = new
        {
            sourceAcademicYear = 2025, sourceTerm = "Term 1", sourceClass, sourceCommentType = "Head Teacher",
            targetAcademicYear = 2026, targetTerm = "Term 1", targetClass, targetCommentType = ""
        };

        Assert.Equal(2, (await ApiFixture.Json(await api.Client.PostAsJsonAsync("/api/Comment/copy-periods", copy))).GetProperty("data").GetInt32());
        // Repeating the same copy adds nothing: the texts already copied are not copied again, and
        // the message reports 0.
        var again = await ApiFixture.Json(await api.Client.PostAsJsonAsync("/api/Comment/copy-periods", copy));
        Assert.Equal("0 comments copied successfully", again.GetProperty("message").GetString());

        var target = Assert.Single((await Data($"/api/Comment?academicYear=2026&class={targetClass}")).EnumerateArray());
        Assert.Equal("Head Teacher", target.GetProperty("commentType").GetString());
        // The copied texts keep their bands and come back in the same order as in the source.
        Assert.Equal(new[] { "Weak", "Good" }, await Texts(target.GetProperty("commentDescriptorId").GetInt32()));
    }

    [Fact]
    public async Task Validate_reports_gaps_and_overlaps_of_mark_ranges()
    {
        var id = await Descriptor(ApiFixture.Unique("S"));
        // Bands 0–49 and 50–100 meet without overlap, so validation passes.
        await Text(id, 0, 49);
        await Text(id, 50, 100);
        var valid = await ApiFixture.Json(await api.Client.GetAsync($"/api/Comment/{id}/validate"));
        Assert.True(valid.GetProperty("data").GetProperty("isValid").GetBoolean());
        Assert.Equal("Mark ranges are valid", valid.GetProperty("message").GetString());

        var gap = await Descriptor(ApiFixture.Unique("S"));
        // Bands 0–40 and 35–60 share marks 35 to 40, which gives an overlap, and nothing covers 60
        // to 70, which gives a gap. The errors are listed in that order.
        await Text(gap, 0, 40);
        await Text(gap, 35, 60);
        await Text(gap, 70, 100);
        var invalid = await ApiFixture.Json(await api.Client.GetAsync($"/api/Comment/{gap}/validate"));
        Assert.Equal("Mark range issues detected", invalid.GetProperty("message").GetString());
        Assert.False(invalid.GetProperty("data").GetProperty("isValid").GetBoolean());
        Assert.Equal(new[] { "Overlap: 0-40 and 35-60", "Gap: no comment between 60 and 70" },
            invalid.GetProperty("data").GetProperty("errors").EnumerateArray().Select(e => e.GetString()));

        // Validating an unknown descriptor gives 400, not 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Client.GetAsync("/api/Comment/999999/validate")).StatusCode);
    }

    [Fact]
    public async Task Invalid_requests_are_400_with_the_rule_broken()
    {
        var id = await Descriptor(ApiFixture.Unique("S"));
        var (post, put) = (HttpMethod.Post, HttpMethod.Put);
        // Each case gives a method, a URL, a body, and the exact message that must come back with
        // a 400. The ID mismatch case sends only the id, so that check comes before any field
        // check. An unknown descriptor on text creation also surfaces as 400, with an "Error
        // creating comment text: " prefix.
        var cases = new (HttpMethod Method, string Url, object Body, string Message)[]
        {
            (post, "/api/Comment", new { academicYear = 0, term = "T", @class = "C", commentType = "X" }, "Academic Year is required"),
            (post, "/api/Comment", new { academicYear = 2025, term = " ", @class = "C", commentType = "X" }, "Term is required"),
            (post, "/api/Comment", new { academicYear = 2025, term = "T", @class = "C" }, "Comment Type is required"),
            (put, $"/api/Comment/{id}", new { commentDescriptorId = id + 1 }, "ID mismatch"),
            (put, "/api/Comment/999999", new { commentDescriptorId = 999999, academicYear = 2025, term = "T", @class = "C", commentType = "X" }, "Failed to update comment descriptor"),
            (post, "/api/Comment/texts", new { commentDescriptorId = 0, commentText = "x", minMark = 0, maxMark = 1 }, "Comment Descriptor ID is required"),
            (post, "/api/Comment/texts", new { commentDescriptorId = id, commentText = "", minMark = 0, maxMark = 1 }, "Comment text is required"),
            (post, "/api/Comment/texts", new { commentDescriptorId = id, commentText = "x", minMark = 50, maxMark = 50 }, "Minimum mark must be less than maximum mark"),
            (post, "/api/Comment/texts", new { commentDescriptorId = 999999, commentText = "x", minMark = 0, maxMark = 1 }, "Error creating comment text: Comment descriptor 999999 not found"),
            (put, "/api/Comment/texts/999999", new { commentTextId = 999999, commentText = "x", minMark = 0, maxMark = 1 }, "Failed to update comment text"),
            (post, "/api/Comment/types", new { commentType = "" }, "Comment type name is required"),
            (put, "/api/Comment/types/999999", new { commentTypeId = 999999, commentType = "X" }, "Failed to update comment type"),
            (post, "/api/Comment/bulk-insert", new { academicYear = 2025, term = "T", @class = "C", commentType = "X" }, "At least one comment is required"),
            (post, "/api/Comment/copy-periods", new { sourceAcademicYear = 2025, sourceTerm = "T", sourceClass = "C", sourceCommentType = "X", targetAcademicYear = 2026, targetTerm = "T" }, "Target Class is required"),
        };

        foreach (var (method, url, body, message) in cases)
        {
            // SendAsync with JsonContent lets one loop cover both POST and PUT cases.
            var response = await api.Client.SendAsync(new HttpRequestMessage(method, url) { Content = JsonContent.Create(body) });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(message, (await ApiFixture.Json(response)).GetProperty("message").GetString());
        }

        // get-by-mark answers every failure with 404.
        var getByMark = await api.Client.PostAsJsonAsync("/api/Comment/get-by-mark", new { academicYear = 2025, term = "T", commentType = "X", mark = 50 });
        // With no class in the body, the answer's message names the missing class.
        Assert.Equal("Class is required", (await ApiFixture.Json(getByMark)).GetProperty("message").GetString());
    }

    /// <summary>
    /// Each row is sent with no body and must give 404 with "success" false. The text delete row
    /// uses softDelete=false, so it is the hard-delete path that reports a missing text.
    /// </summary>
    [Theory]
    [InlineData("GET", "/api/Comment/999999")]
    [InlineData("DELETE", "/api/Comment/999999")]
    [InlineData("GET", "/api/Comment/texts/999999")]
    [InlineData("DELETE", "/api/Comment/texts/999999?softDelete=false")]
    [InlineData("GET", "/api/Comment/types/999999")]
    [InlineData("DELETE", "/api/Comment/types/999999")]
    public async Task Missing_descriptor_text_or_type_is_404(string method, string url)
    {
        var response = await api.Client.SendAsync(new HttpRequestMessage(new HttpMethod(method), url));
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.False((await ApiFixture.Json(response)).GetProperty("success").GetBoolean());
    }
}
