/*
 * Builds and runs the web API: controllers, the EF Core context on the LocalConnection string,
 * scoped services and repositories, and a hosted service for start-up initialization.
 */
using Microsoft.EntityFrameworkCore;
using PelnoNo.Data;
using PelnoNo.Repositories;
using PelnoNo.Repositories.Admin;
using PelnoNo.Services;
using PelnoNo.Services.Admin;
using PelnoNo.Services.Master;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
builder.Services.AddDbContext<SchoolDbContext>(options =>
    options.UseSqlServer(builder.Configuration.GetConnectionString("LocalConnection")));

// AdminRepository is registered as itself and both interfaces resolve that registration, so within
// one request scope the admin code and the grade scale code share one instance.
builder.Services.AddScoped<AdminRepository>();
builder.Services.AddScoped<IAdminRepository>(sp => sp.GetRequiredService<AdminRepository>());
builder.Services.AddScoped<IGradeScaleRepository>(sp => sp.GetRequiredService<AdminRepository>());
builder.Services.AddScoped<IAdminService, AdminService>();
builder.Services.AddScoped<IGradeScaleService, GradeScaleService>();
builder.Services.AddScoped<IApiVersioningService, ApiVersioningService>();
builder.Services.AddScoped<ICommentRepository, CommentRepository>();
builder.Services.AddScoped<ICommentService, CommentService>();
builder.Services.AddScoped<IStaffMasterService, StaffMasterService>();
builder.Services.AddScoped<IStudentPhotoService, StudentPhotoService>();
builder.Services.AddScoped<ILookupRepository, LookupRepository>();
builder.Services.AddScoped<PelnoNo.Repositories.AuthRepository>();
builder.Services.AddScoped<AuthRepository>();
builder.Services.AddScoped<DatabaseInitializationService>();
builder.Services.AddScoped<StoredProcedureUpdater>();
// A hosted service starts with the host, and the test fixture waits on its ExecuteTask before any
// test runs.
builder.Services.AddHostedService<StartupInitializationService1>();

var app = builder.Build();

app.MapControllers();

app.Run();

/// <summary>The entry point, named so the tests can start the app.</summary>
public partial class Program { }
