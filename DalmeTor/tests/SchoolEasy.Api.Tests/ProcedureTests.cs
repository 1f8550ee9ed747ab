/*
 * Calls services and repositories that have no HTTP route, resolving them through api.WithService.
 * It covers grade descriptors and remarks through IGradeScaleService, grade scales and comments
 * through AdminRepository, accounts through AuthRepository and ILookupRepository, and direct
 * procedure and query calls through StoredProcedureHelper with the SchoolDbContext. The service
 * calls return an envelope with Data, Success and Message, which the tests unwrap. The repository
 * calls return plain values or null.
 */
using System.Data;
using PelnoNo.Data;
using PelnoNo.DTOs.Admin;
using PelnoNo.DTOs.Users;
using PelnoNo.Repositories;
using PelnoNo.Repositories.Admin;
using PelnoNo.Services;
using DalmeTor.Models.Information;

namespace SchoolEasy.Api.Tests;

/// <summary>
/// The stored-procedure calls that have no route, through the classes as the program registers
/// them, each call in its own scope unless the test needs one scope.
/// </summary>
[Collection("api")]
public class ProcedureTests(ApiFixture api)
{
    /// <summary>
    /// These helpers fix the service type, so each lambda needs only the call and its result type
    /// is inferred.
    /// </summary>
    private Task<T> GradeScales<T>(Func<IGradeScaleService, Task<T>> call) => api.WithService(call);
    private Task<T> Admin<T>(Func<AdminRepository, Task<T>> call) => api.WithService(call);

    [Fact]
    public async Task Descriptors_and_their_remarks_are_kept_through_GradeScaleService()
    {
        var name = ApiFixture.Unique("Distinction");
        // The same DTO is reused for the update below once its DescriptorId is set.
        var descriptor = new GradeDescriptorDTO { Grade = "D1", DescriptorName = name, GradeLevel = "O-Level", MinMark = 80, MaxMark = 100, SortOrder = 1 };
        var id = (await GradeScales(s => s.InsertDescriptorAsync(descriptor))).Data;
        Assert.True(id > 0);

        var remarkId = (await GradeScales(s => s.InsertRemarkAsync(new GradeRemarkDTO { DescriptorId = id, MinMark = 80, MaxMark = 90, RemarkText = "Very good" }))).Data;
        await GradeScales(s => s.InsertRemarkAsync(new GradeRemarkDTO { DescriptorId = id, MinMark = 90, MaxMark = 100, RemarkText = "Excellent" }));

        var loaded = (await GradeScales(s => s.GetDescriptorByIdAsync(id))).Data!;
        Assert.Equal(name, loaded.DescriptorName);
        Assert.Equal(80m, loaded.MinMark);
        // Remarks come back with their descriptor, in the order they were added.
        Assert.Equal(new[] { "Very good", "Excellent" }, loaded.Remarks.Select(r => r.RemarkText));
        // The list of all descriptors also carries each descriptor's remarks.
        var listed = Assert.Single((await GradeScales(s => s.GetDescriptorsAsync())).Data!, d => d.DescriptorId == id);
        Assert.Equal(2, listed.Remarks.Count);

        descriptor.DescriptorId = id;
        descriptor.DescriptorName = name + "!";
        Assert.True((await GradeScales(s => s.UpdateDescriptorAsync(descriptor))).Success);
        Assert.True((await GradeScales(s => s.UpdateRemarkAsync(new GradeRemarkDTO { RemarkId = remarkId, DescriptorId = id, MinMark = 80, MaxMark = 89, RemarkText = "Good" }))).Success);
        Assert.True((await GradeScales(s => s.DeleteRemarkAsync(remarkId))).Success);
        var remarks = (await GradeScales(s => s.GetRemarksByDescriptorAsync(id))).Data!;
        Assert.Equal("Excellent", Assert.Single(remarks).RemarkText);

        var options = (await GradeScales(s => s.GetFilterOptionsAsync())).Data!;
        // The grade filter options begin with "All", followed by the stored grades.
        Assert.Equal("All", options["Grades"][0]);
        Assert.Contains("D1", options["Grades"]);

        Assert.True((await GradeScales(s => s.DeleteDescriptorAsync(id))).Success);
        // A second delete of the same descriptor reports "Descriptor not found". The remark was
        // already deleted above, so its delete reports "Remark not found".
        Assert.Equal("Descriptor not found", (await GradeScales(s => s.DeleteDescriptorAsync(id))).Message);
        Assert.Equal("Remark not found", (await GradeScales(s => s.DeleteRemarkAsync(remarkId))).Message);
    }

    [Fact]
    public async Task GradeScaleService_validates_before_saving()
    {
        var noGrade = new GradeDescriptorDTO { DescriptorName = "x", GradeLevel = "O", MinMark = 1, MaxMark = 2 };
        Assert.Equal("Grade is required", (await GradeScales(s => s.InsertDescriptorAsync(noGrade))).Message);
        var reversed = new GradeDescriptorDTO { Grade = "A", DescriptorName = "x", GradeLevel = "O", MinMark = 50, MaxMark = 50 };
        Assert.Equal("Minimum mark must be less than maximum mark", (await GradeScales(s => s.InsertDescriptorAsync(reversed))).Message);
        // The DTO has no DescriptorId, so the update fails on the missing id before the reversed
        // marks are checked.
        Assert.Equal("Descriptor ID is required for update", (await GradeScales(s => s.UpdateDescriptorAsync(reversed))).Message);
        var noText = new GradeRemarkDTO { DescriptorId = 1, MinMark = 1, MaxMark = 2 };
        Assert.Equal("Remark text is required", (await GradeScales(s => s.InsertRemarkAsync(noText))).Message);
        var noDescriptor = new GradeRemarkDTO { MinMark = 1, MaxMark = 2, RemarkText = "x" };
        Assert.Equal("Descriptor ID is required", (await GradeScales(s => s.InsertRemarkAsync(noDescriptor))).Message);
    }

    [Fact]
    public async Task Grade_scales_are_created_filtered_updated_and_deleted()
    {
        var level = ApiFixture.Unique("Level");
        // CreateGradeScaleAsync returns the new id. The level comes from ApiFixture.Unique, so
        // filtering by it finds only this row, and the 79.5 max comes back unchanged.
        var id = await Admin(r => r.CreateGradeScaleAsync(new CreateAdminGradeScaleDTO
        {
            Grade = "B", MinMark = 60, MaxMark = 79.5m, GradeLevel = level, Descriptor = "Credit", Remark = "Good work"
        }));
        Assert.True(id > 0);
        var listed = Assert.Single(await Admin(r => r.GetGradeScalesAsync(new GradeScaleFilterDTO { GradeLevel = level, Grade = "B" })));
        Assert.Equal(79.5m, listed.MaxMark);
        Assert.Empty(await Admin(r => r.GetGradeScalesAsync(new GradeScaleFilterDTO { GradeLevel = level, Grade = "C" })));

        // The update changes the grade from B to C and the band to 50–59. The remark read next
        // shows the new values were saved.
        Assert.True(await Admin(r => r.UpdateGradeScaleAsync(new UpdateAdminGradeScaleDTO
        {
            GradeId = id, Grade = "C", MinMark = 50, MaxMark = 59, GradeLevel = level, Descriptor = "Pass", Remark = "Fair"
        })));
        Assert.Equal("Fair", (await Admin(r => r.GetGradeScaleByIdAsync(id)))!.Remark);
        Assert.True(await Admin(r => r.DeleteGradeScaleAsync(id)));
        Assert.Null(await Admin(r => r.GetGradeScaleByIdAsync(id)));
        // Deleting an id that is already gone returns false rather than failing.
        Assert.False(await Admin(r => r.DeleteGradeScaleAsync(id)));
    }

    [Fact]
    public async Task Admin_comments_are_saved_singly_and_in_batches()
    {
        var year = ApiFixture.Unique("Y");
        // The year is a string from ApiFixture.Unique so that GetCommentsAsync by year finds only
        // this test's comments. The text's surrounding spaces are expected to be trimmed on save.
        var comment = new AdminCommentDTO { AcademicYear = year, Term = "T1", Class = "S1", CommentType = "HM", MinMark = 0, MaxMark = 49, CommentText = "  Work harder  ", IsActive = true };
        var id = await Admin(r => r.SaveCommentAsync(comment));
        Assert.Equal("Work harder", (await Admin(r => r.GetCommentByIdAsync(id)))!.CommentText);

        // An edit is saved under its id, within the same scope as the reload.
        comment.CommentId = id;
        comment.CommentText = "Keep trying";
        comment.MaxMark = 39;
        // The save and the reload run in one WithService call and come back as a tuple. Item1 is
        // the id returned by the save, and Item2 is the reloaded comment.
        var edited = await Admin(async r => (await r.SaveCommentAsync(comment), await r.GetCommentByIdAsync(id)));
        Assert.Equal(id, edited.Item1);
        Assert.Equal(39m, edited.Item2!.MaxMark);
        // The batch mixes an edit of the existing comment, identified by its CommentId, with a new
        // comment that has no id.
        Assert.True(await Admin(r => r.SaveCommentsRangeAsync(new List<AdminCommentDTO>
        {
            new() { CommentId = id, AcademicYear = year, Term = "T1", Class = "S1", CommentType = "HM", MinMark = 0, MaxMark = 49, CommentText = "Batch edit", IsActive = true },
            new() { AcademicYear = year, Term = "T1", Class = "S1", CommentType = "HM", MinMark = 50, MaxMark = 100, CommentText = "Well done", IsActive = true }
        })));

        var comments = await Admin(r => r.GetCommentsAsync(year, "T1"));
        Assert.Equal(new[] { "Batch edit", "Well done" }, comments.Select(c => c.CommentText));
        Assert.True(await Admin(r => r.DeleteCommentAsync(id)));
        Assert.Null(await Admin(r => r.GetCommentByIdAsync(id)));
    }

    [Fact]
    public async Task Accounts_register_log_in_and_are_approved()
    {
        var username = ApiFixture.Unique("acct");
        var department = ApiFixture.Unique("Dept");
        var request = new RegisterRequest { Department = department, Role = "Bursar", Username = username, Password = "Pa55word", Email = username + "@school.test", Telephone = "0700" };
        Assert.True(await api.WithService<PelnoNo.Repositories.AuthRepository, bool>(r => r.Register(request)));
        // Registering the same username again returns false.
        Assert.False(await api.WithService<AuthRepository, bool>(r => r.Register(request)));

        var pending = Assert.Single(await api.WithService<AuthRepository, List<UserDTO>>(r => r.GetPendingUsers()), u => u.Username == username);
        // The request has no section, so the pending user's Section is an empty string.
        Assert.Equal("", pending.Section);

        var login = new LoginRequest { Username = username, Password = "Pa55word" };
        // Logging in fails with "Account not approved" until ApproveUser is called.
        Assert.Equal("Account not approved", (await api.WithService<PelnoNo.Repositories.AuthRepository, LoginResponse>(r => r.Login(login))).Message);
        Assert.True(await api.WithService<AuthRepository, bool>(r => r.ApproveUser(pending.Id)));
        var ok = await api.WithService<PelnoNo.Repositories.AuthRepository, LoginResponse>(r => r.Login(login));
        Assert.True(ok.Success);
        Assert.Equal("Bursar", ok.Role);
        // A second login with the same details still succeeds.
        Assert.True((await api.WithService<AuthRepository, LoginResponse>(r => r.Login(login))).Success);

        var wrong = new LoginRequest { Username = username, Password = "nope" };
        Assert.Equal("Invalid password", (await api.WithService<AuthRepository, LoginResponse>(r => r.Login(wrong))).Message);
        var unknown = new LoginRequest { Username = ApiFixture.Unique("ghost"), Password = "x" };
        Assert.Equal("Invalid username", (await api.WithService<AuthRepository, LoginResponse>(r => r.Login(unknown))).Message);

        var user = await api.WithService<AuthRepository, UserDTO>(r => r.GetById(pending.Id));
        user.Telephone = "0711";
        // Setting Email to null is saved as null, not kept at its old value.
        user.Email = null;
        Assert.True(await api.WithService<AuthRepository, bool>(r => r.Update(user)));
        var updated = await api.WithService<AuthRepository, UserDTO>(r => r.GetById(pending.Id));
        Assert.Equal(("0711", null), (updated.Telephone, updated.Email));

        var departments = await api.WithService<ILookupRepository, List<DalmeTor.Models.Lookups.DepartmentLookup>>(r => r.GetDepartmentsAsync());
        // The department lookup entry for this unique department carries the new user's id as its
        // Id.
        Assert.Equal(pending.Id, Assert.Single(departments, d => d.Department == department).Id);
        Assert.Contains(await api.WithService<ILookupRepository, List<DalmeTor.Models.Lookups.RoleLookup>>(r => r.GetRolesAsync()), r => r.Role == "Bursar");
    }

    [Fact]
    public async Task StoredProcedureHelper_runs_procedures_and_queries()
    {
        // Only the first seven characters of the value from ApiFixture.Unique are used as the
        // subject code.
        var code = ApiFixture.Unique("H")[..7];
        // @SubjectId is passed as 0 with Output direction, and the returned dictionary holds its
        // value under the same "@"-prefixed name.
        var output = await api.WithService<SchoolDbContext, Dictionary<string, object>>(c => StoredProcedureHelper.ExecuteStoredProcedureWithOutputAsync(c,
            "asstsp_SaveSubject", ("@SubjectId", 0, ParameterDirection.Output), ("@SubjectCode", code, ParameterDirection.Input), ("@SubjectName", "Helper", ParameterDirection.Input)));
        var id = Convert.ToInt32(output["@SubjectId"]);
        Assert.True(id > 0);
        // The delete call passes the parameter name without "@". The lookup through
        // AdminRepository below then shows the subject is gone.
        await api.WithService<SchoolDbContext, int>(c => StoredProcedureHelper.ExecuteStoredProcedureNonQueryAsync(c, "asstsp_DeleteSubject", ("SubjectId", id)));
        Assert.Null(await Admin(r => r.GetSubjectByIdAsync(id)));

        var description = ApiFixture.Unique("Holiday");
        // The holiday is created over HTTP and its status is not checked; the query below confirms
        // that it was stored.
        await api.Client.PostAsync("/api/Admin/holidays", System.Net.Http.Json.JsonContent.Create(new { title = "h", description, startDate = "2026-01-01", endDate = "2026-01-01" }));
        // ExecuteQueryAsync runs raw SQL with a named parameter and maps the rows to Holiday. The
        // unique description makes exactly one row match.
        var holidays = await api.WithService<SchoolDbContext, List<Holiday>>(c =>
            StoredProcedureHelper.ExecuteQueryAsync<Holiday>(c, "SELECT * FROM Holidays WHERE Description = @Description", ("Description", description)));
        Assert.Equal("h", Assert.Single(holidays).Title);
    }
}
