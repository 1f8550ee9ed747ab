/*
 * Exercises the admin endpoints over HTTP against the running app: users, holidays, dashboard
 * counts, subjects and terms. Each test either makes a full create, read, change and delete round
 * trip or checks the rule messages for bad input. All tests share one database through ApiFixture,
 * so names come from ApiFixture.Unique and tests pick their own rows out of shared lists. Success
 * bodies are read from their data property, and failures are checked by status code or by the
 * body's message.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SchoolEasy.Api.Tests;

/// <summary>
/// Classes in the same xUnit collection share one ApiFixture and do not run in parallel, which
/// keeps the before and after counts in the dashboard test comparable.
/// </summary>
[Collection("api")]
public class AdminTests(ApiFixture api)
{
    /// <summary>
    /// GetProperty throws when the body has no data property, so an error body fails the test at
    /// this point.
    /// </summary>
    private async Task<JsonElement> Data(string url) =>
        (await ApiFixture.Json(await api.Client.GetAsync(url))).GetProperty("data");

    /// <summary>
    /// Creates a user, then finds its id by searching for the username; Assert.Single fails if the
    /// search finds none or several, which a Unique username avoids.
    /// </summary>
    private async Task<int> CreateUser(string username, string role = "Teacher", string department = "Science")
    {
        var response = await api.Client.PostAsJsonAsync("/api/Admin/users", new
        {
            username, fullName = "Test " + username, email = username + "@school.test", password = "Secret#1", role, department
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var users = await Data($"/api/Admin/users?searchTerm={username}");
        return Assert.Single(users.EnumerateArray()).GetProperty("id").GetInt32();
    }

    [Fact]
    public async Task Users_are_created_pending_filtered_updated_approved_and_deleted()
    {
        var username = ApiFixture.Unique("user");
        // A department that no other test uses narrows the filtered searches below to this one
        // user.
        var department = ApiFixture.Unique("Dept");
        var id = await CreateUser(username, department: department);
        var user = await Data($"/api/Admin/users/{id}");
        // New users start as PENDING until they are approved.
        Assert.Equal("PENDING", user.GetProperty("status").GetString());
        Assert.Equal(username + "@school.test", user.GetProperty("email").GetString());

        // Search ignores case; role, department and status must match exactly.
        Assert.Single((await Data($"/api/Admin/users?searchTerm={username.ToUpper()}&role=Teacher&department={department}&status=PENDING")).EnumerateArray());
        // The result is empty because the user is still PENDING.
        Assert.Empty((await Data($"/api/Admin/users?department={department}&status=ACTIVE")).EnumerateArray());

        // The update changes name, email and role but sends status PENDING, so the approval below
        // is still what makes the user ACTIVE.
        var update = await api.Client.PutAsJsonAsync("/api/Admin/users", new
        {
            id, fullName = "Renamed", email = "renamed." + username + "@school.test", role = "Admin", department, status = "PENDING"
        });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        Assert.Equal("Renamed", (await Data($"/api/Admin/users/{id}")).GetProperty("fullName").GetString());

        Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync($"/api/Admin/users/{id}/approve", null)).StatusCode);
        Assert.Equal("ACTIVE", (await Data($"/api/Admin/users/{id}")).GetProperty("status").GetString());

        Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/api/Admin/users/{id}")).StatusCode);
        // After deletion, the by-id lookup answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/Admin/users/{id}")).StatusCode);
    }

    [Fact]
    public async Task User_rules_refuse_duplicates_missing_fields_and_unknown_ids()
    {
        var username = ApiFixture.Unique("dup");
        await CreateUser(username);
        // Only the email repeats here, under a fresh username, and that alone is refused with 400.
        var duplicate = await api.Client.PostAsJsonAsync("/api/Admin/users", new { username = ApiFixture.Unique("other"), email = username + "@school.test", password = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        Assert.Equal("Username or Email already exists", (await ApiFixture.Json(duplicate)).GetProperty("message").GetString());

        // A blank username is refused; only the message is checked, not the status code.
        var missing = await api.Client.PostAsJsonAsync("/api/Admin/users", new { username = "", email = "a@b.c" });
        Assert.Equal("Username and Email are required", (await ApiFixture.Json(missing)).GetProperty("message").GetString());

        // Id 999999 is taken to be unused, and every by-id call on it answers not found, by status
        // or by message.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync("/api/Admin/users/999999")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.DeleteAsync("/api/Admin/users/999999")).StatusCode);
        var approve = await api.Client.PostAsync("/api/Admin/users/999999/approve", null);
        Assert.Equal("User not found", (await ApiFixture.Json(approve)).GetProperty("message").GetString());
        var update = await api.Client.PutAsJsonAsync("/api/Admin/users", new { id = 999999, fullName = "x" });
        Assert.Equal("User not found", (await ApiFixture.Json(update)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Holidays_are_saved_listed_updated_and_deleted()
    {
        var title = ApiFixture.Unique("Heroes");
        // A start and end on the same day are accepted; only a start after the end is refused.
        var save = await api.Client.PostAsJsonAsync("/api/Admin/holidays", new
        {
            title, description = "Public holiday", startDate = "2026-06-09", endDate = "2026-06-09", type = "PUBLIC", isActive = true
        });
        Assert.Equal(HttpStatusCode.OK, save.StatusCode);
        // The holiday list is shared, so the new holiday is picked out by its unique title.
        var holiday = Assert.Single((await Data("/api/Admin/holidays")).EnumerateArray(), h => h.GetProperty("title").GetString() == title);
        var id = holiday.GetProperty("id").GetInt32();

        // Posting again with the id updates that holiday instead of adding a new one.
        await api.Client.PostAsJsonAsync("/api/Admin/holidays", new
        {
            id, title, description = "Moved", startDate = "2026-06-10", endDate = "2026-06-11", type = "PUBLIC", isActive = false
        });
        var updated = await Data($"/api/Admin/holidays/{id}");
        Assert.Equal("Moved", updated.GetProperty("description").GetString());
        // StartsWith allows for a time part after the date in the serialized endDate.
        Assert.StartsWith("2026-06-11", updated.GetProperty("endDate").GetString());
        Assert.False(updated.GetProperty("isActive").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/api/Admin/holidays/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/Admin/holidays/{id}")).StatusCode);
    }

    [Fact]
    public async Task Holiday_rules_refuse_a_start_after_the_end_and_unknown_ids()
    {
        var reversed = await api.Client.PostAsJsonAsync("/api/Admin/holidays", new { title = "x", startDate = "2026-06-10", endDate = "2026-06-09" });
        Assert.Equal("Start date must be before end date", (await ApiFixture.Json(reversed)).GetProperty("message").GetString());
        var unknown = await api.Client.PostAsJsonAsync("/api/Admin/holidays", new { id = 999999, title = "x", startDate = "2026-06-10", endDate = "2026-06-10" });
        // Saving with an unknown id answers with a save-failure message, not a not-found one.
        Assert.Equal("Failed to save holiday", (await ApiFixture.Json(unknown)).GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.DeleteAsync("/api/Admin/holidays/999999")).StatusCode);
    }

    [Fact]
    public async Task Dashboard_counts_active_students()
    {
        var before = await Data("/api/Admin/dashboard/statistics");
        await CreateUser(ApiFixture.Unique("pupil"), role: "Student");
        var after = await Data("/api/Admin/dashboard/statistics");
        // Adding one Student-role user raises totalStudents by exactly one and leaves
        // totalTransactions unchanged.
        Assert.Equal(before.GetProperty("totalStudents").GetInt32() + 1, after.GetProperty("totalStudents").GetInt32());
        Assert.Equal(before.GetProperty("totalTransactions").GetInt32(), after.GetProperty("totalTransactions").GetInt32());
        // The teacher and paper totals are only checked to be present and not negative.
        Assert.True(after.GetProperty("totalTeachers").GetInt32() >= 0 && after.GetProperty("totalPapers").GetInt32() >= 0);
    }

    [Fact]
    public async Task Subjects_are_saved_edited_by_id_and_deleted()
    {
        // Unique gives S plus eight hex digits, and [..7] keeps seven characters (for example
        // S3f9a1c), so the code plus X below is eight characters.
        var code = ApiFixture.Unique("S")[..7];
        Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsJsonAsync("/api/Admin/subjects", new { subjectCode = code, subjectName = "Biology" })).StatusCode);
        var subject = Assert.Single((await Data("/api/Admin/subjects")).EnumerateArray(), s => s.GetProperty("subjectCode").GetString() == code);
        var id = subject.GetProperty("subjectId").GetInt32();

        // Saving with the subject's id edits that subject, its code included.
        await api.Client.PostAsJsonAsync("/api/Admin/subjects", new { subjectId = id, subjectCode = code + "X", subjectName = "Life Science" });
        var edited = await Data($"/api/Admin/subjects/{id}");
        Assert.Equal("Life Science", edited.GetProperty("subjectName").GetString());
        Assert.Equal(code + "X", edited.GetProperty("subjectCode").GetString());
        // The old code no longer appears in the list, so the edit changed the row rather than
        // adding a new one.
        Assert.DoesNotContain((await Data("/api/Admin/subjects")).EnumerateArray(), s => s.GetProperty("subjectCode").GetString() == code);

        Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/api/Admin/subjects/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/Admin/subjects/{id}")).StatusCode);
        // A second delete of the same id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.DeleteAsync($"/api/Admin/subjects/{id}")).StatusCode);

        // A whitespace-only code counts as missing.
        var blank = await api.Client.PostAsJsonAsync("/api/Admin/subjects", new { subjectCode = " ", subjectName = "x" });
        Assert.Equal("Subject code and name are required", (await ApiFixture.Json(blank)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Terms_are_saved_found_active_and_deleted()
    {
        var year = ApiFixture.Unique("Y");
        // Dates are relative to today: the start is five days ago, the end is in thirty days and
        // closing is in forty, so the term covers today.
        var today = DateTime.Today;
        var save = await api.Client.PostAsJsonAsync("/api/Admin/terms", new
        {
            academicYear = year, term = "Term 1", startDate = today.AddDays(-5), endDate = today.AddDays(30), closingDate = today.AddDays(40)
        });
        Assert.Equal(HttpStatusCode.OK, save.StatusCode);

        // Term 1 contains a space, which the client escapes in the URL.
        var term = await Data($"/api/Admin/terms/{year}/Term 1");
        // A term whose dates span today reports isActive true.
        Assert.True(term.GetProperty("isActive").GetBoolean());
        Assert.Contains((await Data("/api/Admin/terms")).EnumerateArray(), t => t.GetProperty("academicYear").GetString() == year);
        // Another term may be the active one, so only its isActive flag is asserted.
        Assert.True((await Data("/api/Admin/terms/active")).GetProperty("isActive").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/api/Admin/terms/{year}/Term 1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/Admin/terms/{year}/Term 1")).StatusCode);
    }

    [Fact]
    public async Task Term_dates_must_increase_strictly()
    {
        // An end equal to closing is refused, so the dates must strictly increase; start is before
        // end here, so only that one rule trips.
        var sameEnd = await api.Client.PostAsJsonAsync("/api/Admin/terms", new
        {
            academicYear = "2026", term = "T", startDate = "2026-09-01", endDate = "2026-12-20", closingDate = "2026-12-20"
        });
        Assert.Equal("End date must be before closing date", (await ApiFixture.Json(sameEnd)).GetProperty("message").GetString());
        // Here the end is still before closing, so only the start-after-end rule trips; both
        // requests are refused, so the shared year 2026 does no harm.
        var reversed = await api.Client.PostAsJsonAsync("/api/Admin/terms", new
        {
            academicYear = "2026", term = "T", startDate = "2026-12-20", endDate = "2026-09-01", closingDate = "2026-12-21"
        });
        Assert.Equal("Start date must be before end date", (await ApiFixture.Json(reversed)).GetProperty("message").GetString());
    }
}
