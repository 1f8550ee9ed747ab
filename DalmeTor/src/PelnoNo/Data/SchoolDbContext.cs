/*
 * Gives EF Core access to the program's tables through one context built from injected options.
 * Its entity types come from the finance, admin, assessment, comment, common and master model
 * namespaces. Each set is an expression-bodied property that calls Set<T>(), so it is never null
 * and needs no setter.
 */
using DalmeTor.Models.Finance;
using DalmeTor.Models.Information;
using Microsoft.EntityFrameworkCore;
using PelnoNo.Models.Admin;
using PelnoNo.Models.Assessment;
using PelnoNo.Models.Comment;
using PelnoNo.Models.Common;
using PelnoNo.Models.Master;

namespace PelnoNo.Data
{
    /// <summary>
    /// The program's EF Core context. Each set maps to the table of the same name that the SQL
    /// bootstrap (Database/Schema.sql) creates.
    /// </summary>
    public class SchoolDbContext : DbContext
    {
        /// <summary>
        /// No OnModelCreating is defined, so keys, lengths and column types come from conventions
        /// and the attributes on the entity classes.
        /// </summary>
        public SchoolDbContext(DbContextOptions<SchoolDbContext> options) : base(options)
        {
        }

        public DbSet<User> Users => Set<User>();
        public DbSet<Holiday> Holidays => Set<Holiday>();
        public DbSet<AsstPaperComponent> AsstPaperComponents => Set<AsstPaperComponent>();
        public DbSet<FinInvoice> FinInvoices => Set<FinInvoice>();
        public DbSet<ApiVersion> ApiVersions => Set<ApiVersion>();
        public DbSet<ApiEndpoint> ApiEndpoints => Set<ApiEndpoint>();
        public DbSet<CommentDescriptor> CommentDescriptors => Set<CommentDescriptor>();
        public DbSet<CommentText> CommentTexts => Set<CommentText>();
        public DbSet<CommentType> CommentTypes => Set<CommentType>();
        public DbSet<Staff> Staff => Set<Staff>();
        public DbSet<SubjectAllocation> SubjectAllocations => Set<SubjectAllocation>();
    }
}
