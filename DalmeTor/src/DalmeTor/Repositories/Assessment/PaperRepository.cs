/*
 * Reads assessment subject papers and their components through stored procedures, and writes them
 * through the EF Core context. Each read opens the context's own connection, runs a procedure by
 * name and walks the rows. Every row carries paper columns plus optional component columns, and
 * the component copies of shared fields are prefixed with Component. Paper reads group rows by
 * PaperId into one object per paper, while component reads flatten rows into a plain list. Writes
 * go through the AsstSubjectPapers and AsstPaperComponents sets and SaveChangesAsync, stamping
 * CreatedDate or ModifiedDate with the current UTC time.
 */
using Microsoft.EntityFrameworkCore;
using DalmeTor.Data;
using DalmeTor.Models.Assessment;
using System.Data;

namespace DalmeTor.Repositories.Assessment
{
    /// <summary>
    /// Mixes two access paths on one context: raw ADO.NET commands for reads, so the shape of the
    /// result comes from the procedures, and tracked entities for create, update and delete.
    /// </summary>
    public class PaperRepository : IPaperRepository
    {
        /// <summary>
        /// Shared by both paths; the raw commands run on the connection this context owns rather
        /// than on a separate one.
        /// </summary>
        private readonly SchoolDbContext _context;

        public PaperRepository(SchoolDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns every paper the procedure yields, each holding the components from its rows; an
        /// empty result set gives an empty list.
        /// </summary>
        public async Task<IEnumerable<AsstSubjectPaper>> GetAllSubjectPapersAsync(CancellationToken cancellationToken = default)
        {
            var papers = new List<AsstSubjectPaper>();
            // The command is disposed at the end of the method by the using declaration; the
            // connection it came from belongs to the context and is not disposed here.
            using var command = _context.Database.GetDbConnection().CreateCommand();
            
            command.CommandText = "asst_GetAllSubjectPapers";
            command.CommandType = CommandType.StoredProcedure;
            
            // A command cannot execute on a closed connection, and opening it through the context
            // lets EF know the connection is already open.
            await _context.Database.OpenConnectionAsync(cancellationToken);
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            
            // Groups rows by PaperId while the list keeps papers in first-seen order. Example:
            // rows (PaperId 5, ComponentId 10), (5, 11), (7, NULL) give paper 5 with components 10
            // and 11, then paper 7 with none.
            var paperDict = new Dictionary<int, AsstSubjectPaper>();
            while (await reader.ReadAsync(cancellationToken))
            {
                // PaperId is read without a null check, so a row with NULL PaperId makes GetInt32
                // throw.
                var paperId = reader.GetInt32(reader.GetOrdinal("PaperId"));
                
                // Only the first row of a paper fills its paper fields; the same columns on later
                // rows for that PaperId are not read again.
                if (!paperDict.TryGetValue(paperId, out var paper))
                {
                    // Nullable columns map to null, except IsActive, which falls back to true when
                    // NULL.
                    paper = new AsstSubjectPaper
                    {
                        PaperId = paperId,
                        SubjectCode = reader.IsDBNull(reader.GetOrdinal("SubjectCode")) ? null : reader.GetString(reader.GetOrdinal("SubjectCode")),
                        PaperName = reader.IsDBNull(reader.GetOrdinal("PaperName")) ? null : reader.GetString(reader.GetOrdinal("PaperName")),
                        PaperOrder = reader.IsDBNull(reader.GetOrdinal("PaperOrder")) ? null : reader.GetInt32(reader.GetOrdinal("PaperOrder")),
                        IsActive = reader.IsDBNull(reader.GetOrdinal("IsActive")) ? true : reader.GetBoolean(reader.GetOrdinal("IsActive")),
                        CreatedDate = reader.IsDBNull(reader.GetOrdinal("CreatedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("CreatedDate")),
                        ModifiedDate = reader.IsDBNull(reader.GetOrdinal("ModifiedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ModifiedDate")),
                        Username = reader.IsDBNull(reader.GetOrdinal("Username")) ? null : reader.GetString(reader.GetOrdinal("Username")),
                        PaperComponents = new List<AsstPaperComponent>()
                    };
                    paperDict[paperId] = paper;
                    papers.Add(paper);
                }
                
                // A NULL ComponentId means the row holds only paper data, so the paper is kept
                // without gaining a component.
                if (!reader.IsDBNull(reader.GetOrdinal("ComponentId")))
                {
                    // The Component-prefixed columns keep the component's own active flag, dates
                    // and user apart from the paper's columns of the same meaning.
                    var component = new AsstPaperComponent
                    {
                        ComponentId = reader.GetInt32(reader.GetOrdinal("ComponentId")),
                        PaperId = paperId,
                        ComponentCode = reader.IsDBNull(reader.GetOrdinal("ComponentCode")) ? null : reader.GetString(reader.GetOrdinal("ComponentCode")),
                        MaxScore = reader.IsDBNull(reader.GetOrdinal("MaxScore")) ? null : reader.GetDecimal(reader.GetOrdinal("MaxScore")),
                        IsActive = reader.IsDBNull(reader.GetOrdinal("ComponentIsActive")) ? true : reader.GetBoolean(reader.GetOrdinal("ComponentIsActive")),
                        CreatedDate = reader.IsDBNull(reader.GetOrdinal("ComponentCreatedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ComponentCreatedDate")),
                        ModifiedDate = reader.IsDBNull(reader.GetOrdinal("ComponentModifiedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ComponentModifiedDate")),
                        Username = reader.IsDBNull(reader.GetOrdinal("ComponentUsername")) ? null : reader.GetString(reader.GetOrdinal("ComponentUsername"))
                    };
                    // Nothing removes duplicates: if one ComponentId shows up on two rows of the
                    // same paper, it is added twice.
                    paper.PaperComponents.Add(component);
                }
            }
            
            return papers;
        }

        /// <summary>
        /// Same grouping as GetAllSubjectPapersAsync, run against the procedure that takes a
        /// subject code.
        /// </summary>
        public async Task<IEnumerable<AsstSubjectPaper>> GetSubjectPapersAsync(string? academicYear = null, string? term = null, string? className = null, string? stream = null, string? subjectCode = null, CancellationToken cancellationToken = default)
        {
            var papers = new List<AsstSubjectPaper>();
            using var command = _context.Database.GetDbConnection().CreateCommand();
            
            command.CommandText = "asst_GetSubjectPapersBySubjectCode";
            command.CommandType = CommandType.StoredProcedure;
            
            var param = command.CreateParameter();
            param.ParameterName = "@SubjectCode";
            // A null subject code is sent as DBNull, because a plain null value is not a valid
            // ADO.NET parameter value.
            param.Value = subjectCode ?? (object)DBNull.Value;
            command.Parameters.Add(param);
            
            await _context.Database.OpenConnectionAsync(cancellationToken);
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            
            // Rows are grouped per paper exactly as in GetAllSubjectPapersAsync: the first row of
            // each PaperId builds the paper, and every row with a ComponentId adds one component.
            var paperDict = new Dictionary<int, AsstSubjectPaper>();
            while (await reader.ReadAsync(cancellationToken))
            {
                var paperId = reader.GetInt32(reader.GetOrdinal("PaperId"));
                
                if (!paperDict.TryGetValue(paperId, out var paper))
                {
                    paper = new AsstSubjectPaper
                    {
                        PaperId = paperId,
                        SubjectCode = reader.IsDBNull(reader.GetOrdinal("SubjectCode")) ? null : reader.GetString(reader.GetOrdinal("SubjectCode")),
                        PaperName = reader.IsDBNull(reader.GetOrdinal("PaperName")) ? null : reader.GetString(reader.GetOrdinal("PaperName")),
                        PaperOrder = reader.IsDBNull(reader.GetOrdinal("PaperOrder")) ? null : reader.GetInt32(reader.GetOrdinal("PaperOrder")),
                        IsActive = reader.IsDBNull(reader.GetOrdinal("IsActive")) ? true : reader.GetBoolean(reader.GetOrdinal("IsActive")),
                        CreatedDate = reader.IsDBNull(reader.GetOrdinal("CreatedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("CreatedDate")),
                        ModifiedDate = reader.IsDBNull(reader.GetOrdinal("ModifiedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ModifiedDate")),
                        Username = reader.IsDBNull(reader.GetOrdinal("Username")) ? null : reader.GetString(reader.GetOrdinal("Username")),
                        PaperComponents = new List<AsstPaperComponent>()
                    };
                    paperDict[paperId] = paper;
                    papers.Add(paper);
                }
                
                if (!reader.IsDBNull(reader.GetOrdinal("ComponentId")))
                {
                    var component = new AsstPaperComponent
                    {
                        ComponentId = reader.GetInt32(reader.GetOrdinal("ComponentId")),
                        PaperId = paperId,
                        ComponentCode = reader.IsDBNull(reader.GetOrdinal("ComponentCode")) ? null : reader.GetString(reader.GetOrdinal("ComponentCode")),
                        MaxScore = reader.IsDBNull(reader.GetOrdinal("MaxScore")) ? null : reader.GetDecimal(reader.GetOrdinal("MaxScore")),
                        IsActive = reader.IsDBNull(reader.GetOrdinal("ComponentIsActive")) ? true : reader.GetBoolean(reader.GetOrdinal("ComponentIsActive")),
                        CreatedDate = reader.IsDBNull(reader.GetOrdinal("ComponentCreatedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ComponentCreatedDate")),
                        ModifiedDate = reader.IsDBNull(reader.GetOrdinal("ComponentModifiedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ComponentModifiedDate")),
                        Username = reader.IsDBNull(reader.GetOrdinal("ComponentUsername")) ? null : reader.GetString(reader.GetOrdinal("ComponentUsername"))
                    };
                    paper.PaperComponents.Add(component);
                }
            }
            
            return papers;
        }

        /// <summary>
        /// Groups the rows like the list reads, then returns the first grouped paper, or null when
        /// the procedure returns no rows.
        /// </summary>
        public async Task<AsstSubjectPaper?> GetSubjectPaperByIdAsync(int paperId, CancellationToken cancellationToken = default)
        {
            // A list is still built because one paper can span several rows, one per component,
            // and those rows must be merged before one paper is returned.
            var papers = new List<AsstSubjectPaper>();
            using var command = _context.Database.GetDbConnection().CreateCommand();
            
            command.CommandText = "asst_GetSubjectPaperById";
            command.CommandType = CommandType.StoredProcedure;
            
            var param = command.CreateParameter();
            param.ParameterName = "@PaperId";
            param.Value = paperId;
            command.Parameters.Add(param);
            
            await _context.Database.OpenConnectionAsync(cancellationToken);
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            
            var paperDict = new Dictionary<int, AsstSubjectPaper>();
            while (await reader.ReadAsync(cancellationToken))
            {
                // Named paperIdValue so it does not clash with the paperId parameter; it comes
                // from the row, not from the argument.
                var paperIdValue = reader.GetInt32(reader.GetOrdinal("PaperId"));
                
                if (!paperDict.TryGetValue(paperIdValue, out var paper))
                {
                    paper = new AsstSubjectPaper
                    {
                        PaperId = paperIdValue,
                        SubjectCode = reader.IsDBNull(reader.GetOrdinal("SubjectCode")) ? null : reader.GetString(reader.GetOrdinal("SubjectCode")),
                        PaperName = reader.IsDBNull(reader.GetOrdinal("PaperName")) ? null : reader.GetString(reader.GetOrdinal("PaperName")),
                        PaperOrder = reader.IsDBNull(reader.GetOrdinal("PaperOrder")) ? null : reader.GetInt32(reader.GetOrdinal("PaperOrder")),
                        IsActive = reader.IsDBNull(reader.GetOrdinal("IsActive")) ? true : reader.GetBoolean(reader.GetOrdinal("IsActive")),
                        CreatedDate = reader.IsDBNull(reader.GetOrdinal("CreatedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("CreatedDate")),
                        ModifiedDate = reader.IsDBNull(reader.GetOrdinal("ModifiedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ModifiedDate")),
                        Username = reader.IsDBNull(reader.GetOrdinal("Username")) ? null : reader.GetString(reader.GetOrdinal("Username")),
                        PaperComponents = new List<AsstPaperComponent>()
                    };
                    paperDict[paperIdValue] = paper;
                    papers.Add(paper);
                }
                
                if (!reader.IsDBNull(reader.GetOrdinal("ComponentId")))
                {
                    var component = new AsstPaperComponent
                    {
                        ComponentId = reader.GetInt32(reader.GetOrdinal("ComponentId")),
                        PaperId = paperIdValue,
                        ComponentCode = reader.IsDBNull(reader.GetOrdinal("ComponentCode")) ? null : reader.GetString(reader.GetOrdinal("ComponentCode")),
                        MaxScore = reader.IsDBNull(reader.GetOrdinal("MaxScore")) ? null : reader.GetDecimal(reader.GetOrdinal("MaxScore")),
                        IsActive = reader.IsDBNull(reader.GetOrdinal("ComponentIsActive")) ? true : reader.GetBoolean(reader.GetOrdinal("ComponentIsActive")),
                        CreatedDate = reader.IsDBNull(reader.GetOrdinal("ComponentCreatedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ComponentCreatedDate")),
                        ModifiedDate = reader.IsDBNull(reader.GetOrdinal("ComponentModifiedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ComponentModifiedDate")),
                        Username = reader.IsDBNull(reader.GetOrdinal("ComponentUsername")) ? null : reader.GetString(reader.GetOrdinal("ComponentUsername"))
                    };
                    paper.PaperComponents.Add(component);
                }
            }
            
            // If the rows held several PaperIds, only the first one seen is returned and the
            // others are dropped.
            return papers.FirstOrDefault();
        }

        /// <summary>
        /// Any CreatedDate set by the caller is replaced with the current UTC time; the same
        /// instance, now tracked by the context, is returned after the save.
        /// </summary>
        public async Task<AsstSubjectPaper> CreateSubjectPaperAsync(AsstSubjectPaper subjectPaper, CancellationToken cancellationToken = default)
        {
            subjectPaper.CreatedDate = DateTime.UtcNow;
            _context.AsstSubjectPapers.Add(subjectPaper);
            await _context.SaveChangesAsync(cancellationToken);
            return subjectPaper;
        }

        /// <summary>
        /// Returns null when no paper has that key. Otherwise it copies five fields onto the stored
        /// entity and stamps ModifiedDate. PaperId, CreatedDate and PaperComponents on the argument
        /// are not copied.
        /// </summary>
        public async Task<AsstSubjectPaper?> UpdateSubjectPaperAsync(int paperId, AsstSubjectPaper subjectPaper, CancellationToken cancellationToken = default)
        {
            // FindAsync checks entities already tracked by the context before querying the
            // database.
            var existing = await _context.AsstSubjectPapers.FindAsync(new object[] { paperId }, cancellationToken);
            if (existing == null)
                return null;

            existing.SubjectCode = subjectPaper.SubjectCode;
            existing.PaperName = subjectPaper.PaperName;
            existing.PaperOrder = subjectPaper.PaperOrder;
            existing.IsActive = subjectPaper.IsActive;
            // The caller's ModifiedDate is ignored; the time of the update is always stamped here.
            existing.ModifiedDate = DateTime.UtcNow;
            existing.Username = subjectPaper.Username;

            await _context.SaveChangesAsync(cancellationToken);
            return existing;
        }

        /// <summary>
        /// Returns false when no paper has that key and true once the removal is saved; what
        /// happens to the paper's components depends on how the model is configured.
        /// </summary>
        public async Task<bool> DeleteSubjectPaperAsync(int paperId, CancellationToken cancellationToken = default)
        {
            var subjectPaper = await _context.AsstSubjectPapers.FindAsync(new object[] { paperId }, cancellationToken);
            if (subjectPaper == null)
                return false;

            _context.AsstSubjectPapers.Remove(subjectPaper);
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }

        /// <summary>
        /// Reuses the all-papers procedure without grouping: each row with a ComponentId becomes
        /// one component, and papers without components add nothing. Components keep the row order.
        /// </summary>
        public async Task<IEnumerable<AsstPaperComponent>> GetAllPaperComponentsAsync(CancellationToken cancellationToken = default)
        {
            var components = new List<AsstPaperComponent>();
            using var command = _context.Database.GetDbConnection().CreateCommand();
            
            command.CommandText = "asst_GetAllSubjectPapers";
            command.CommandType = CommandType.StoredProcedure;
            
            await _context.Database.OpenConnectionAsync(cancellationToken);
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            
            while (await reader.ReadAsync(cancellationToken))
            {
                if (!reader.IsDBNull(reader.GetOrdinal("ComponentId")))
                {
                    var component = new AsstPaperComponent
                    {
                        ComponentId = reader.GetInt32(reader.GetOrdinal("ComponentId")),
                        PaperId = reader.GetInt32(reader.GetOrdinal("PaperId")),
                        ComponentCode = reader.IsDBNull(reader.GetOrdinal("ComponentCode")) ? null : reader.GetString(reader.GetOrdinal("ComponentCode")),
                        MaxScore = reader.IsDBNull(reader.GetOrdinal("MaxScore")) ? null : reader.GetDecimal(reader.GetOrdinal("MaxScore")),
                        IsActive = reader.IsDBNull(reader.GetOrdinal("ComponentIsActive")) ? true : reader.GetBoolean(reader.GetOrdinal("ComponentIsActive")),
                        CreatedDate = reader.IsDBNull(reader.GetOrdinal("ComponentCreatedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ComponentCreatedDate")),
                        ModifiedDate = reader.IsDBNull(reader.GetOrdinal("ComponentModifiedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ComponentModifiedDate")),
                        Username = reader.IsDBNull(reader.GetOrdinal("ComponentUsername")) ? null : reader.GetString(reader.GetOrdinal("ComponentUsername"))
                    };
                    components.Add(component);
                }
            }
            
            return components;
        }

        /// <summary>
        /// Picks one procedure: paperId takes precedence over subjectCode, and an empty subjectCode
        /// counts as absent, so it selects the unfiltered procedure.
        /// </summary>
        public async Task<IEnumerable<AsstPaperComponent>> GetPaperComponentsAsync(int? paperId = null, string? subjectCode = null, CancellationToken cancellationToken = default)
        {
            var components = new List<AsstPaperComponent>();
            using var command = _context.Database.GetDbConnection().CreateCommand();
            
            // With both arguments given, the by-id procedure runs and the subject-code check below
            // still filters its rows.
            if (paperId.HasValue)
            {
                command.CommandText = "asst_GetSubjectPaperById";
                command.CommandType = CommandType.StoredProcedure;
                var param = command.CreateParameter();
                param.ParameterName = "@PaperId";
                param.Value = paperId.Value;
                command.Parameters.Add(param);
            }
            else if (!string.IsNullOrEmpty(subjectCode))
            {
                command.CommandText = "asst_GetSubjectPapersBySubjectCode";
                command.CommandType = CommandType.StoredProcedure;
                var param = command.CreateParameter();
                param.ParameterName = "@SubjectCode";
                param.Value = subjectCode;
                command.Parameters.Add(param);
            }
            else
            {
                // Neither filter given, so every component from the all-papers rows is returned.
                command.CommandText = "asst_GetAllSubjectPapers";
                command.CommandType = CommandType.StoredProcedure;
            }
            
            await _context.Database.OpenConnectionAsync(cancellationToken);
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            
            while (await reader.ReadAsync(cancellationToken))
            {
                if (!reader.IsDBNull(reader.GetOrdinal("ComponentId")))
                {
                    // Rows are filtered again in memory by an exact, case-sensitive string
                    // comparison. Example: paperId 5 and subjectCode "MAT" return nothing if paper
                    // 5's rows carry a different code. Rows with a NULL SubjectCode are always
                    // dropped when a code is given.
                    if (!string.IsNullOrEmpty(subjectCode))
                    {
                        var componentSubjectCode = reader.IsDBNull(reader.GetOrdinal("SubjectCode")) ? null : reader.GetString(reader.GetOrdinal("SubjectCode"));
                        if (componentSubjectCode != subjectCode)
                            continue;
                    }
                    
                    var component = new AsstPaperComponent
                    {
                        ComponentId = reader.GetInt32(reader.GetOrdinal("ComponentId")),
                        PaperId = reader.GetInt32(reader.GetOrdinal("PaperId")),
                        ComponentCode = reader.IsDBNull(reader.GetOrdinal("ComponentCode")) ? null : reader.GetString(reader.GetOrdinal("ComponentCode")),
                        MaxScore = reader.IsDBNull(reader.GetOrdinal("MaxScore")) ? null : reader.GetDecimal(reader.GetOrdinal("MaxScore")),
                        IsActive = reader.IsDBNull(reader.GetOrdinal("ComponentIsActive")) ? true : reader.GetBoolean(reader.GetOrdinal("ComponentIsActive")),
                        CreatedDate = reader.IsDBNull(reader.GetOrdinal("ComponentCreatedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ComponentCreatedDate")),
                        ModifiedDate = reader.IsDBNull(reader.GetOrdinal("ComponentModifiedDate")) ? null : reader.GetDateTime(reader.GetOrdinal("ComponentModifiedDate")),
                        Username = reader.IsDBNull(reader.GetOrdinal("ComponentUsername")) ? null : reader.GetString(reader.GetOrdinal("ComponentUsername"))
                    };
                    components.Add(component);
                }
            }
            
            return components;
        }

        /// <summary>
        /// Loads every component through GetAllPaperComponentsAsync and picks the first matching id
        /// in memory; it returns null when none matches.
        /// </summary>
        public async Task<AsstPaperComponent?> GetPaperComponentByIdAsync(int componentId, CancellationToken cancellationToken = default)
        {
            var components = await GetAllPaperComponentsAsync(cancellationToken);
            return components.FirstOrDefault(c => c.ComponentId == componentId);
        }

        /// <summary>
        /// Like CreateSubjectPaperAsync: CreatedDate is overwritten with UTC now and the tracked
        /// instance is returned after the save.
        /// </summary>
        public async Task<AsstPaperComponent> CreatePaperComponentAsync(AsstPaperComponent paperComponent, CancellationToken cancellationToken = default)
        {
            paperComponent.CreatedDate = DateTime.UtcNow;
            _context.AsstPaperComponents.Add(paperComponent);
            await _context.SaveChangesAsync(cancellationToken);
            return paperComponent;
        }

        /// <summary>
        /// Returns null for an unknown id. PaperId is copied along with the other fields, so an
        /// update can move a component to a different paper; CreatedDate stays as stored.
        /// </summary>
        public async Task<AsstPaperComponent?> UpdatePaperComponentAsync(int componentId, AsstPaperComponent paperComponent, CancellationToken cancellationToken = default)
        {
            var existing = await _context.AsstPaperComponents.FindAsync(new object[] { componentId }, cancellationToken);
            if (existing == null)
                return null;

            existing.PaperId = paperComponent.PaperId;
            existing.ComponentCode = paperComponent.ComponentCode;
            existing.MaxScore = paperComponent.MaxScore;
            existing.IsActive = paperComponent.IsActive;
            // ModifiedDate always comes from the clock at update time, not from the argument.
            existing.ModifiedDate = DateTime.UtcNow;
            existing.Username = paperComponent.Username;

            await _context.SaveChangesAsync(cancellationToken);
            return existing;
        }

        /// <summary>
        /// Returns false when the id is not found; otherwise it removes the component and saves
        /// immediately, returning true.
        /// </summary>
        public async Task<bool> DeletePaperComponentAsync(int componentId, CancellationToken cancellationToken = default)
        {
            var paperComponent = await _context.AsstPaperComponents.FindAsync(new object[] { componentId }, cancellationToken);
            if (paperComponent == null)
                return false;

            _context.AsstPaperComponents.Remove(paperComponent);
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }
    }
}
