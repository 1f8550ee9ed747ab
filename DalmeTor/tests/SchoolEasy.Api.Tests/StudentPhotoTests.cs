/*
 * Integration tests for the student photo routes. Students are inserted directly into the
 * database, then listed, paged, filtered, grouped by stream and term, and given photo file names
 * and folders. A photo file is written to disk and fetched back through the API. Searches and
 * class names are keyed on ApiFixture.Unique values.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SchoolEasy.Api.Tests;

[Collection("api")]
public class StudentPhotoTests(ApiFixture api)
{
    /// <summary>No route adds students, so they go in through SQL over the program's connection.</summary>
    private async Task<int> AddStudent(string number, string first, string last, string? other, string className, string stream, string term = "Term 1")
    {
        // Reads the program's own configuration, so the rows land in the database the API reads.
        var config = api.Services.GetRequiredService<IConfiguration>();
        using var connection = new SqlConnection(config.GetConnectionString("LocalConnection"));
        await connection.OpenAsync();
        using var insert = new SqlCommand(
            "INSERT INTO std_StudentMaster (StudentNumber, FirstName, LastName, OtherName, Gender, DefaultClass, DefaultStream, Category) " +
            "VALUES (@Number, @First, @Last, @Other, 'F', @Class, @Stream, 'DAY'); SELECT LAST_INSERT_ID();", connection);
        insert.Parameters.AddWithValue("@Number", number);
        insert.Parameters.AddWithValue("@First", first);
        insert.Parameters.AddWithValue("@Last", last);
        // A C# null would leave the parameter without a value, so a missing other name is sent as
        // DBNull.
        insert.Parameters.AddWithValue("@Other", (object?)other ?? DBNull.Value);
        insert.Parameters.AddWithValue("@Class", className);
        insert.Parameters.AddWithValue("@Stream", stream);
        // Convert.ToInt32 accepts whichever numeric type the scalar comes back as.
        var id = Convert.ToInt32(await insert.ExecuteScalarAsync());
        // Each student also gets a 2026 enrolment in the given term, which the year, term and
        // grouped queries rely on.
        using var enrol = new SqlCommand(
            "INSERT INTO std_Enrollment (StudentId, AcademicYear, Term, Class, Stream, Category) VALUES (@Id, '2026', @Term, @Class, @Stream, 'DAY')", connection);
        enrol.Parameters.AddWithValue("@Id", id);
        enrol.Parameters.AddWithValue("@Term", term);
        enrol.Parameters.AddWithValue("@Class", className);
        enrol.Parameters.AddWithValue("@Stream", stream);
        await enrol.ExecuteNonQueryAsync();
        return id;
    }

    private async Task<JsonElement> Data(string url) =>
        (await ApiFixture.Json(await api.Client.GetAsync(url))).GetProperty("data");

    [Fact]
    public async Task Students_are_paged_grouped_and_given_photo_names()
    {
        var tag = ApiFixture.Unique("N");
        var className = ApiFixture.Unique("S");
        // The student numbers share the tag as a prefix, so a search by tag finds exactly these
        // three. The third student is the only one in Term 2.
        var first = await AddStudent(tag + "1", "Jane", "Okello", "Mary", className, "EAST");
        var second = await AddStudent(tag + "2", "Paul", "Acan", null, className, "WEST");
        var third = await AddStudent(tag + "3", "Ann", "Auma", null, className, "EAST", "Term 2");

        var page = (await Data($"/api/StudentPhoto?search={tag}&pageSize=50")).EnumerateArray().ToList();
        // The results come back in id order, which matches creation order.
        Assert.Equal(new[] { first, second, third }, page.Select(s => s.GetProperty("studentId").GetInt32()));
        // Last, first and other names are upper-cased and joined with +, so Okello, Jane, Mary
        // gives OKELLO+JANE+MARY.
        Assert.Equal("OKELLO+JANE+MARY", page[0].GetProperty("photoFileName").GetString());
        Assert.Equal(Path.Combine("photos", className, "EAST"), page[0].GetProperty("photoDirectory").GetString());
        var west = (await Data($"/api/StudentPhoto?search={tag}&className={className}&stream=WEST")).EnumerateArray();
        Assert.Equal(second, Assert.Single(west).GetProperty("studentId").GetInt32());
        var termTwo = (await Data($"/api/StudentPhoto?search={tag}&academicYear=2026&term=Term 2")).EnumerateArray();
        Assert.Equal(third, Assert.Single(termTwo).GetProperty("studentId").GetInt32());
        // fullName keeps the original case and lists the last, first and other names separated by
        // spaces.
        Assert.Equal("Okello Jane Mary", page[0].GetProperty("fullName").GetString());

        // Paging resumes after lastStudentId: starting after first with pageSize 1 returns only
        // second.
        var next = (await Data($"/api/StudentPhoto?search={tag}&lastStudentId={first}&pageSize=1")).EnumerateArray();
        Assert.Equal(second, Assert.Single(next).GetProperty("studentId").GetInt32());

        var groups = (await Data($"/api/StudentPhoto/grouped?className={className}")).EnumerateArray().ToList();
        // The two EAST groups differ only by term, and their order is not fixed, which is why the
        // terms are sorted below.
        Assert.Equal(new[] { "EAST", "EAST", "WEST" }, groups.Select(g => g.GetProperty("stream").GetString()));
        Assert.Equal(new[] { "Term 1", "Term 2" }, groups.Take(2).Select(g => g.GetProperty("term").GetString()).Order());
        Assert.All(groups, g => Assert.Equal("2026", g.GetProperty("academicYear").GetString()));
        // groups[2] is the WEST group, and Paul has no other name, so no third part is added.
        Assert.Equal("ACAN+PAUL", Assert.Single(groups[2].GetProperty("students").EnumerateArray()).GetProperty("photoFileName").GetString());

        var options = await Data("/api/StudentPhoto/filter-options");
        Assert.Contains(options.GetProperty("classes").EnumerateArray(), c => c.GetString() == className);
        Assert.Contains(options.GetProperty("academicYears").EnumerateArray(), y => y.GetString() == "2026");
    }

    [Fact]
    public async Task Photo_names_and_folders_are_composed_from_the_settings()
    {
        Assert.Equal(Path.Combine("photos", "S2", "NORTH"), (await Data("/api/StudentPhoto/photo-directory?className=S2&stream=NORTH")).GetString());
        // Without a stream, the folder name uses STREAM in its place.
        Assert.Equal(Path.Combine("photos", "S2", "STREAM"), (await Data("/api/StudentPhoto/photo-directory?className=S2")).GetString());
        // The input case does not matter, because the parts are upper-cased.
        Assert.Equal("OKELLO+JANE", (await Data("/api/StudentPhoto/photo-filename?lastName=Okello&firstName=jane")).GetString());
        Assert.Equal("OKELLO+JANE+MARY", (await Data("/api/StudentPhoto/photo-filename?lastName=okello&firstName=Jane&otherNames=Mary")).GetString());
    }

    [Fact]
    public async Task Photo_files_are_served_from_the_base_folder_only()
    {
        // The route path after file/ is resolved under this base folder: 2026/S1 maps to this
        // folder.
        var folder = Path.GetFullPath(Path.Combine(@"D:\SCHOOLEASY_PHOTOS", "2026", "S1"));
        Directory.CreateDirectory(folder);
        await File.WriteAllBytesAsync(Path.Combine(folder, "OKELLO+JANE.png"), new byte[] { 137, 80, 78, 71 });
        // This file sits under the working folder, outside the photo base folder.
        Directory.CreateDirectory(Path.GetFullPath("outside"));
        await File.WriteAllBytesAsync(Path.GetFullPath(Path.Combine("outside", "secret.png")), new byte[] { 1 });

        var photo = await api.Client.GetAsync("/api/StudentPhoto/file/2026/S1/OKELLO+JANE.png");
        Assert.Equal(HttpStatusCode.OK, photo.StatusCode);
        // The content type follows the .png extension.
        Assert.Equal("image/png", photo.Content.Headers.ContentType?.MediaType);
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, await photo.Content.ReadAsByteArrayAsync());

        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync("/api/StudentPhoto/file/2026/S1/NOBODY.png")).StatusCode);
        // A path that starts with an encoded .. segment must get a 404 rather than a file.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync("/api/StudentPhoto/file/%2E%2E/outside/secret.png")).StatusCode);
    }
}
