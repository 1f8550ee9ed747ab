-- Procedures of AdminRepository (subjects, terms, grade descriptors and remarks, grade scales,
-- comments). Parameters are p_<Name> for the @<Name> the C# sends; result columns come in the
-- order the C# reads them.

-- ==================== SUBJECTS ====================
CREATE OR REPLACE PROCEDURE asstsp_GetSubjects()
BEGIN
    SELECT SubjectId, SubjectCode, SubjectName FROM asst_Subject ORDER BY SubjectCode;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_GetSubjectById(IN p_SubjectId INT)
BEGIN
    SELECT SubjectId, SubjectCode, SubjectName FROM asst_Subject WHERE SubjectId = p_SubjectId;
END
GO

-- A subject id of 0 or NULL adds a subject, any other updates that subject. Either way
-- p_SubjectId returns its id.
CREATE OR REPLACE PROCEDURE asstsp_SaveSubject(INOUT p_SubjectId INT, IN p_SubjectCode VARCHAR(20), IN p_SubjectName VARCHAR(100))
BEGIN
    IF IFNULL(p_SubjectId, 0) = 0 THEN
        INSERT INTO asst_Subject (SubjectCode, SubjectName) VALUES (p_SubjectCode, p_SubjectName);
        SET p_SubjectId = LAST_INSERT_ID();
    ELSE
        UPDATE asst_Subject SET SubjectCode = p_SubjectCode, SubjectName = p_SubjectName WHERE SubjectId = p_SubjectId;
    END IF;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_DeleteSubject(IN p_SubjectId INT)
BEGIN
    DELETE FROM asst_Subject WHERE SubjectId = p_SubjectId;
    SELECT ROW_COUNT() AS RowsAffected;
END
GO

-- ==================== TERMS ====================
CREATE OR REPLACE PROCEDURE asstsp_GetTerms()
BEGIN
    SELECT TermId, AcademicYear, Term, TermBegin, TermEnd, NextTermBegin
    FROM asst_TermSettings ORDER BY TermBegin;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_GetTermById(IN p_AcademicYear VARCHAR(20), IN p_Term VARCHAR(50))
BEGIN
    SELECT TermId, AcademicYear, Term, TermBegin, TermEnd, NextTermBegin
    FROM asst_TermSettings WHERE AcademicYear = p_AcademicYear AND Term = p_Term;
END
GO

-- A term is keyed by year and term: an existing one gets the new dates.
CREATE OR REPLACE PROCEDURE asstsp_SaveTerm(IN p_AcademicYear VARCHAR(20), IN p_Term VARCHAR(50),
    IN p_TermBegin DATETIME, IN p_TermEnd DATETIME, IN p_NextTermBegin DATETIME)
BEGIN
    INSERT INTO asst_TermSettings (AcademicYear, Term, TermBegin, TermEnd, NextTermBegin)
    VALUES (p_AcademicYear, p_Term, p_TermBegin, p_TermEnd, p_NextTermBegin)
    ON DUPLICATE KEY UPDATE TermBegin = p_TermBegin, TermEnd = p_TermEnd, NextTermBegin = p_NextTermBegin;
    SELECT 1 AS Saved;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_DeleteTerm(IN p_AcademicYear VARCHAR(20), IN p_Term VARCHAR(50))
BEGIN
    DELETE FROM asst_TermSettings WHERE AcademicYear = p_AcademicYear AND Term = p_Term;
    SELECT ROW_COUNT() AS RowsAffected;
END
GO

-- ==================== GRADE DESCRIPTORS AND REMARKS ====================
-- One row per descriptor and active remark; a descriptor without remarks has NULL remark columns.
CREATE OR REPLACE PROCEDURE asstsp_GetGradeDescriptors()
BEGIN
    SELECT d.DescriptorId, d.Grade, d.DescriptorName, d.GradeLevel, d.MinMark, d.MaxMark, d.SortOrder, d.IsActive,
           r.RemarkId, r.MinMark AS RemarkMinMark, r.MaxMark AS RemarkMaxMark, r.RemarkText, r.IsActive AS RemarkIsActive
    FROM sch_GradeDescriptor d
    LEFT JOIN sch_GradeRemark r ON r.DescriptorId = d.DescriptorId AND r.IsActive = 1
    ORDER BY d.SortOrder, d.DescriptorId, r.MinMark;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_GetDescriptorById(IN p_DescriptorId INT)
BEGIN
    SELECT d.DescriptorId, d.Grade, d.DescriptorName, d.GradeLevel, d.MinMark, d.MaxMark, d.SortOrder, d.IsActive,
           r.RemarkId, r.MinMark AS RemarkMinMark, r.MaxMark AS RemarkMaxMark, r.RemarkText, r.IsActive AS RemarkIsActive
    FROM sch_GradeDescriptor d
    LEFT JOIN sch_GradeRemark r ON r.DescriptorId = d.DescriptorId AND r.IsActive = 1
    WHERE d.DescriptorId = p_DescriptorId
    ORDER BY r.MinMark;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_InsertDescriptor(IN p_Grade VARCHAR(5), IN p_DescriptorName VARCHAR(50),
    IN p_GradeLevel VARCHAR(50), IN p_MinMark DECIMAL(5,2), IN p_MaxMark DECIMAL(5,2), IN p_SortOrder INT)
BEGIN
    INSERT INTO sch_GradeDescriptor (Grade, DescriptorName, GradeLevel, MinMark, MaxMark, SortOrder, IsActive)
    VALUES (p_Grade, p_DescriptorName, p_GradeLevel, p_MinMark, p_MaxMark, IFNULL(p_SortOrder, 0), 1);
    SELECT LAST_INSERT_ID() AS DescriptorId;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_UpdateDescriptor(IN p_DescriptorId INT, IN p_Grade VARCHAR(5),
    IN p_DescriptorName VARCHAR(50), IN p_GradeLevel VARCHAR(50), IN p_MinMark DECIMAL(5,2),
    IN p_MaxMark DECIMAL(5,2), IN p_SortOrder INT, IN p_IsActive BOOLEAN)
BEGIN
    UPDATE sch_GradeDescriptor
    SET Grade = p_Grade, DescriptorName = p_DescriptorName, GradeLevel = p_GradeLevel, MinMark = p_MinMark,
        MaxMark = p_MaxMark, SortOrder = IFNULL(p_SortOrder, 0), IsActive = IFNULL(p_IsActive, 1)
    WHERE DescriptorId = p_DescriptorId;
    SELECT ROW_COUNT() AS RowsAffected;
END
GO

-- Removes the descriptor together with its remarks.
CREATE OR REPLACE PROCEDURE asstsp_DeleteDescriptor(IN p_DescriptorId INT)
BEGIN
    DECLARE v_Deleted INT;
    DELETE FROM sch_GradeDescriptor WHERE DescriptorId = p_DescriptorId;
    SET v_Deleted = ROW_COUNT();
    DELETE FROM sch_GradeRemark WHERE DescriptorId = p_DescriptorId;
    SELECT v_Deleted AS RowsAffected;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_InsertRemark(IN p_DescriptorId INT, IN p_MinMark DECIMAL(5,2),
    IN p_MaxMark DECIMAL(5,2), IN p_RemarkText VARCHAR(200), IN p_IsActive BOOLEAN)
BEGIN
    INSERT INTO sch_GradeRemark (DescriptorId, MinMark, MaxMark, RemarkText, IsActive)
    VALUES (p_DescriptorId, p_MinMark, p_MaxMark, p_RemarkText, IFNULL(p_IsActive, 1));
    SELECT LAST_INSERT_ID() AS RemarkId;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_UpdateRemark(IN p_RemarkId INT, IN p_DescriptorId INT, IN p_MinMark DECIMAL(5,2),
    IN p_MaxMark DECIMAL(5,2), IN p_RemarkText VARCHAR(200), IN p_IsActive BOOLEAN)
BEGIN
    UPDATE sch_GradeRemark
    SET DescriptorId = p_DescriptorId, MinMark = p_MinMark, MaxMark = p_MaxMark, RemarkText = p_RemarkText,
        IsActive = IFNULL(p_IsActive, 1)
    WHERE RemarkId = p_RemarkId;
    SELECT ROW_COUNT() AS RowsAffected;
END
GO

-- Remarks are read only while active, so a delete marks the remark inactive.
CREATE OR REPLACE PROCEDURE asstsp_DeleteRemark(IN p_RemarkId INT)
BEGIN
    UPDATE sch_GradeRemark SET IsActive = 0 WHERE RemarkId = p_RemarkId AND IsActive = 1;
    SELECT ROW_COUNT() AS RowsAffected;
END
GO

-- Value and Category rows for the grade filters, from the grade scales and the descriptors.
CREATE OR REPLACE PROCEDURE asstsp_GetFilterOptions()
BEGIN
    SELECT GradeLevel AS Value, 'GradeLevel' AS Category FROM asst_GradeScale WHERE GradeLevel IS NOT NULL
    UNION SELECT GradeLevel, 'GradeLevel' FROM sch_GradeDescriptor
    UNION SELECT LevelType, 'LevelType' FROM asst_GradeScale WHERE LevelType IS NOT NULL
    UNION SELECT Grade, 'Grade' FROM asst_GradeScale
    UNION SELECT Grade, 'Grade' FROM sch_GradeDescriptor;
END
GO

-- ==================== GRADE SCALES ====================
CREATE OR REPLACE PROCEDURE asstsp_GetGradeScales(IN p_GradeLevel VARCHAR(50), IN p_LevelType VARCHAR(50), IN p_Grade VARCHAR(1))
BEGIN
    SELECT GradeId, Grade, MinMark, MaxMark, GradeLevel, Descriptor
    FROM asst_GradeScale
    WHERE (p_GradeLevel IS NULL OR GradeLevel = p_GradeLevel)
      AND (p_LevelType IS NULL OR LevelType = p_LevelType)
      AND (p_Grade IS NULL OR Grade = p_Grade)
    ORDER BY GradeLevel, MinMark DESC;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_GetGradeScaleById(IN p_GradeId INT)
BEGIN
    SELECT GradeId, Grade, MinMark, MaxMark, GradeLevel, Descriptor, Remark FROM asst_GradeScale WHERE GradeId = p_GradeId;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_InsertGradeScale(OUT p_GradeId INT, IN p_Grade VARCHAR(1), IN p_MinMark DECIMAL(5,2),
    IN p_MaxMark DECIMAL(5,2), IN p_GradeLevel VARCHAR(50), IN p_Descriptor VARCHAR(50), IN p_Remark VARCHAR(200))
BEGIN
    INSERT INTO asst_GradeScale (Grade, MinMark, MaxMark, GradeLevel, Descriptor, Remark)
    VALUES (p_Grade, p_MinMark, p_MaxMark, p_GradeLevel, p_Descriptor, p_Remark);
    SET p_GradeId = LAST_INSERT_ID();
END
GO

CREATE OR REPLACE PROCEDURE asstsp_UpdateGradeScale(IN p_GradeId INT, IN p_Grade VARCHAR(1), IN p_MinMark DECIMAL(5,2),
    IN p_MaxMark DECIMAL(5,2), IN p_GradeLevel VARCHAR(50), IN p_Descriptor VARCHAR(50), IN p_Remark VARCHAR(200))
BEGIN
    UPDATE asst_GradeScale
    SET Grade = p_Grade, MinMark = p_MinMark, MaxMark = p_MaxMark, GradeLevel = p_GradeLevel,
        Descriptor = p_Descriptor, Remark = p_Remark
    WHERE GradeId = p_GradeId;
    SELECT ROW_COUNT() AS RowsAffected;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_DeleteGradeScale(IN p_GradeId INT)
BEGIN
    DELETE FROM asst_GradeScale WHERE GradeId = p_GradeId;
    SELECT ROW_COUNT() AS RowsAffected;
END
GO

-- ==================== COMMENTS ====================
CREATE OR REPLACE PROCEDURE asstsp_GetComments(IN p_AcademicYear VARCHAR(20), IN p_Term VARCHAR(50))
BEGIN
    SELECT CommentId, AcademicYear, Term, Class, CommentType, MinMark, MaxMark, CommentText, IsActive
    FROM asst_Comment
    WHERE (p_AcademicYear IS NULL OR AcademicYear = p_AcademicYear)
      AND (p_Term IS NULL OR Term = p_Term)
    ORDER BY AcademicYear, Term, Class, CommentType, MinMark;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_GetCommentById(IN p_CommentId INT)
BEGIN
    SELECT CommentId, AcademicYear, Term, Class, CommentType, MinMark, MaxMark, CommentText, IsActive
    FROM asst_Comment WHERE CommentId = p_CommentId;
END
GO

-- A comment id of 0 or NULL adds a comment, any other updates that comment. p_CommentId returns
-- its id.
CREATE OR REPLACE PROCEDURE asstsp_SaveComment(INOUT p_CommentId INT, IN p_AcademicYear VARCHAR(20), IN p_Term VARCHAR(50),
    IN p_Class VARCHAR(50), IN p_CommentType VARCHAR(50), IN p_MinMark DECIMAL(5,2), IN p_MaxMark DECIMAL(5,2),
    IN p_CommentText VARCHAR(500), IN p_IsActive BOOLEAN)
BEGIN
    IF IFNULL(p_CommentId, 0) = 0 THEN
        INSERT INTO asst_Comment (AcademicYear, Term, Class, CommentType, MinMark, MaxMark, CommentText, IsActive)
        VALUES (p_AcademicYear, p_Term, p_Class, p_CommentType, p_MinMark, p_MaxMark, p_CommentText, IFNULL(p_IsActive, 1));
        SET p_CommentId = LAST_INSERT_ID();
    ELSE
        UPDATE asst_Comment
        SET AcademicYear = p_AcademicYear, Term = p_Term, Class = p_Class, CommentType = p_CommentType,
            MinMark = p_MinMark, MaxMark = p_MaxMark, CommentText = p_CommentText, IsActive = IFNULL(p_IsActive, 1)
        WHERE CommentId = p_CommentId;
    END IF;
END
GO

CREATE OR REPLACE PROCEDURE asstsp_DeleteComment(IN p_CommentId INT)
BEGIN
    DELETE FROM asst_Comment WHERE CommentId = p_CommentId;
    SELECT ROW_COUNT() AS RowsAffected;
END
GO

-- p_Comments is a JSON array: an item with a commentId above 0 updates that comment, any other
-- is added. Returns how many items were saved.
CREATE OR REPLACE PROCEDURE asstsp_SaveCommentsBatch(IN p_Comments LONGTEXT)
BEGIN
    DECLARE v_Updated INT;
    UPDATE asst_Comment c
    JOIN JSON_TABLE(p_Comments, '$[*]' COLUMNS (
            commentId INT PATH '$.commentId', academicYear VARCHAR(20) PATH '$.academicYear',
            term VARCHAR(50) PATH '$.term', class VARCHAR(50) PATH '$.class',
            commentType VARCHAR(50) PATH '$.commentType', minMark DECIMAL(5,2) PATH '$.minMark',
            maxMark DECIMAL(5,2) PATH '$.maxMark', commentText VARCHAR(500) PATH '$.commentText',
            isActive BOOLEAN PATH '$.isActive')) j ON j.commentId = c.CommentId
    SET c.AcademicYear = j.academicYear, c.Term = j.term, c.Class = j.class, c.CommentType = j.commentType,
        c.MinMark = j.minMark, c.MaxMark = j.maxMark, c.CommentText = j.commentText, c.IsActive = j.isActive;
    SET v_Updated = ROW_COUNT();
    INSERT INTO asst_Comment (AcademicYear, Term, Class, CommentType, MinMark, MaxMark, CommentText, IsActive)
    SELECT academicYear, term, class, commentType, minMark, maxMark, commentText, isActive
    FROM JSON_TABLE(p_Comments, '$[*]' COLUMNS (
            commentId INT PATH '$.commentId', academicYear VARCHAR(20) PATH '$.academicYear',
            term VARCHAR(50) PATH '$.term', class VARCHAR(50) PATH '$.class',
            commentType VARCHAR(50) PATH '$.commentType', minMark DECIMAL(5,2) PATH '$.minMark',
            maxMark DECIMAL(5,2) PATH '$.maxMark', commentText VARCHAR(500) PATH '$.commentText',
            isActive BOOLEAN PATH '$.isActive')) j
    WHERE IFNULL(j.commentId, 0) <= 0;
    SELECT v_Updated + ROW_COUNT() AS Saved;
END
GO
