/*
 * Integration tests for the staff routes. Each test creates its own staff members through the
 * upsert route, then checks numbering, updates, list filters, the lookup list, subject allocations
 * and deletion against the JSON replies. The assertions compare exact id sets, so the tests depend
 * on the ApiFixture.Unique values used for names, departments and years. The helpers assert a 200
 * reply and return its data member, so a failed write stops the test at that call.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SchoolEasy.Api.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, not in parallel.
/// </summary>
[Collection("api")]
public class StaffTests(ApiFixture api)
{
    private async Task<JsonElement> Upsert(object staff)
    {
        var response = await api.Client.PostAsJsonAsync("/api/Staff/upsert", staff);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await ApiFixture.Json(response)).GetProperty("data");
    }

    private async Task<JsonElement> Allocate(object allocation)
    {
        var response = await api.Client.PostAsJsonAsync("/api/Staff/allocations/upsert", allocation);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await ApiFixture.Json(response)).GetProperty("data");
    }

    /// <summary>
    /// Keeps each item's integer id in the order the server sent the items. Callers compare against
    /// exact arrays, so order matters unless they sort.
    /// </summary>
    private async Task<List<int>> Ids(string url, string idName)
    {
        var body = await ApiFixture.Json(await api.Client.GetAsync(url));
        return body.GetProperty("data").EnumerateArray().Select(e => e.GetProperty(idName).GetInt32()).ToList();
    }

    [Fact]
    public async Task Upsert_creates_with_an_assigned_number_then_updates_by_that_number()
    {
        var created = await Upsert(new { firstName = "Grace", lastName = ApiFixture.Unique("Akello"), department = "Science" });
        var id = created.GetProperty("staffId").GetInt32();
        // The staff number is built from the new id with at least four digits: id 7 gives STF0007,
        // and id 12345 gives STF12345.
        Assert.Equal($"STF{id:D4}", created.GetProperty("staffNumber").GetString());
        Assert.Equal("Active", created.GetProperty("status").GetString());

        // The update names the member only by staffNumber and leaves out staffId and status. The
        // fetch below shows that status stays Active rather than being reset.
        var response = await api.Client.PostAsJsonAsync("/api/Staff/upsert", new
        {
            staffNumber = created.GetProperty("staffNumber").GetString(), firstName = "Grace", lastName = "Okot", designation = "HOD"
        });
        Assert.Equal("Staff member updated successfully", (await ApiFixture.Json(response)).GetProperty("message").GetString());

        var fetched = (await ApiFixture.Json(await api.Client.GetAsync($"/api/Staff/{id}"))).GetProperty("data");
        Assert.Equal("Okot", fetched.GetProperty("lastName").GetString());
        Assert.Equal("HOD", fetched.GetProperty("designation").GetString());
        Assert.Equal("Active", fetched.GetProperty("status").GetString());
    }

    [Fact]
    public async Task List_filters_by_department_designation_status_and_search_and_lookup_lists_active_staff()
    {
        var department = ApiFixture.Unique("Dept");
        var active = (await Upsert(new { firstName = "Ann", lastName = ApiFixture.Unique("Mukasa"), department, designation = "Teacher" }))
            .GetProperty("staffId").GetInt32();
        // Both members share one department, so the department filter returns exactly these two.
        // The second is created Inactive so the status filter and the lookup can tell them apart.
        var inactiveStaff = await Upsert(new { firstName = "Ben", lastName = ApiFixture.Unique("Odongo"), department, designation = "Bursar", status = "Inactive" });
        var inactive = inactiveStaff.GetProperty("staffId").GetInt32();

        // The result is sorted, but the expected array assumes that the member created first has
        // the smaller id.
        Assert.Equal(new[] { active, inactive }, (await Ids($"/api/Staff?department={department}", "staffId")).Order());
        Assert.Equal(new[] { inactive }, await Ids($"/api/Staff?department={department}&designation=Bursar", "staffId"));
        Assert.Equal(new[] { active }, await Ids($"/api/Staff?department={department}&status=Active", "staffId"));
        var lastName = inactiveStaff.GetProperty("lastName").GetString()!;
        // The search term is the last name without its first two characters, which checks that
        // search matches text inside a name and not only at its start.
        Assert.Equal(new[] { inactive }, await Ids($"/api/Staff?search={lastName[2..]}", "staffId"));

        // The lookup is unfiltered, so it is checked by membership only.
        var lookup = await Ids("/api/Staff/lookup", "staffId");
        Assert.Contains(active, lookup);
        Assert.DoesNotContain(inactive, lookup);
    }

    [Fact]
    public async Task Allocations_are_created_filtered_updated_and_deleted()
    {
        var staffId = (await Upsert(new { firstName = "Eve", lastName = ApiFixture.Unique("Nakato") })).GetProperty("staffId").GetInt32();
        var year = ApiFixture.Unique("Y");
        var maths = await Allocate(new { staffId, subjectCode = "MTC", academicYear = year, term = "Term 1", @class = "S1", stream = "A" });
        // An allocationId of 0 is treated as a create, just like an omitted id.
        var english = await Allocate(new { allocationId = 0, staffId, subjectCode = "ENG", academicYear = year, term = "Term 2", @class = "S2" });
        var mathsId = maths.GetProperty("allocationId").GetInt32();
        var englishId = english.GetProperty("allocationId").GetInt32();
        Assert.StartsWith("Eve ", maths.GetProperty("staffName").GetString());

        // This comparison is not sorted, so the listing must return maths before English, which is
        // the order they were created in.
        Assert.Equal(new[] { mathsId, englishId }, await Ids($"/api/Staff/allocations?academicYear={year}&staffId={staffId}", "allocationId"));
        // The filter's query parameter is className, while the body field is class (written @class
        // in C#).
        Assert.Equal(new[] { mathsId }, await Ids($"/api/Staff/allocations?academicYear={year}&className=S1&stream=A&subjectCode=MTC", "allocationId"));
        Assert.Equal(new[] { englishId }, await Ids($"/api/Staff/allocations?academicYear={year}&term=Term%202", "allocationId"));

        // Posting an existing allocationId updates that allocation instead of adding one: the
        // stream changes from A to B and a category is set.
        var updated = await Allocate(new { allocationId = mathsId, staffId, subjectCode = "MTC", academicYear = year, term = "Term 1", @class = "S1", stream = "B", category = "O-Level" });
        Assert.Equal("B", updated.GetProperty("stream").GetString());
        var fetched = (await ApiFixture.Json(await api.Client.GetAsync($"/api/Staff/allocations/{mathsId}"))).GetProperty("data");
        Assert.Equal("O-Level", fetched.GetProperty("category").GetString());

        Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/api/Staff/allocations/{englishId}")).StatusCode);
        Assert.Equal(new[] { mathsId }, await Ids($"/api/Staff/allocations?academicYear={year}", "allocationId"));
    }

    [Fact]
    public async Task Deleting_staff_removes_its_allocations()
    {
        var staffId = (await Upsert(new { firstName = "Tom", lastName = ApiFixture.Unique("Ssali") })).GetProperty("staffId").GetInt32();
        var year = ApiFixture.Unique("Y");
        await Allocate(new { staffId, subjectCode = "CHE", academicYear = year, term = "Term 1", @class = "S3" });

        Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/api/Staff/{staffId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/Staff/{staffId}")).StatusCode);
        // The year is unique to this test, so an empty list shows that the allocation was removed
        // along with its staff member.
        Assert.Empty(await Ids($"/api/Staff/allocations?academicYear={year}", "allocationId"));
    }

    [Theory]
    [InlineData("GET", "/api/Staff/999999")]
    [InlineData("DELETE", "/api/Staff/999999")]
    [InlineData("GET", "/api/Staff/allocations/999999")]
    [InlineData("DELETE", "/api/Staff/allocations/999999")]
    public async Task Missing_staff_or_allocation_is_404(string method, string url)
    {
        var response = await api.Client.SendAsync(new HttpRequestMessage(new HttpMethod(method), url));
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        // Even a 404 reply carries a JSON body, with success set to false.
        Assert.False((await ApiFixture.Json(response)).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task Invalid_upserts_are_400()
    {
        // A real staff member is created so that the last case fails on the unknown allocationId
        // rather than on staffId.
        var staffId = (await Upsert(new { firstName = "Sam", lastName = ApiFixture.Unique("Kato") })).GetProperty("staffId").GetInt32();
        // An unknown staff number is refused rather than created, and a first name of only
        // whitespace counts as missing.
        var cases = new (string Url, object Body, string Message)[]
        {
            ("/api/Staff/upsert", new { staffNumber = "NOPE-1", firstName = "A", lastName = "B" }, "Staff number NOPE-1 not found"),
            ("/api/Staff/upsert", new { firstName = " ", lastName = "B" }, "FirstName is required"),
            ("/api/Staff/allocations/upsert", new { staffId = 999999, subjectCode = "MTC", academicYear = "2025", term = "T1", @class = "S1" }, "Staff with ID 999999 not found"),
            ("/api/Staff/allocations/upsert", new { allocationId = 999999, staffId, subjectCode = "MTC", academicYear = "2025", term = "T1", @class = "S1" }, "Subject allocation with ID 999999 not found"),
        };

        foreach (var (url, body, message) in cases)
        {
            var response = await api.Client.PostAsJsonAsync(url, body);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(message, (await ApiFixture.Json(response)).GetProperty("message").GetString());
        }
    }
}
