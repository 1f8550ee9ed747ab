-- Procedures of StudentPhotoService: the student list, the photo grid and its filter options.

-- One page of students after p_LastStudentId (NULL: from the start), in StudentId order, with
-- optional search on number and names, an optional status, class, stream and category, and an
-- optional academic year and term the student is enrolled in.
CREATE OR REPLACE PROCEDURE asst_LoadStudentMasterFast(IN p_LastStudentId INT, IN p_PageSize INT,
    IN p_Search VARCHAR(100), IN p_Status VARCHAR(20), IN p_AcademicYear VARCHAR(20), IN p_Term VARCHAR(50),
    IN p_Class VARCHAR(50), IN p_Stream VARCHAR(50), IN p_Category VARCHAR(50))
BEGIN
    SELECT StudentId, StudentNumber, FirstName, LastName, OtherName, Gender, DefaultClass, DefaultStream,
           DefaultHouse, Category
    FROM std_StudentMaster s
    WHERE (p_LastStudentId IS NULL OR StudentId > p_LastStudentId)
      AND (p_Status IS NULL OR Status = p_Status)
      AND (p_Class IS NULL OR DefaultClass = p_Class)
      AND (p_Stream IS NULL OR DefaultStream = p_Stream)
      AND (p_Category IS NULL OR Category = p_Category)
      AND (p_AcademicYear IS NULL AND p_Term IS NULL OR EXISTS (SELECT 1 FROM std_Enrollment e
           WHERE e.StudentId = s.StudentId AND (p_AcademicYear IS NULL OR e.AcademicYear = p_AcademicYear)
             AND (p_Term IS NULL OR e.Term = p_Term)))
      AND (p_Search IS NULL OR StudentNumber LIKE CONCAT('%', p_Search, '%')
           OR FirstName LIKE CONCAT('%', p_Search, '%') OR LastName LIKE CONCAT('%', p_Search, '%')
           OR OtherName LIKE CONCAT('%', p_Search, '%'))
    ORDER BY StudentId
    LIMIT p_PageSize;
END
GO

-- Enrolled students with their class, stream and category, each filter applied when given.
CREATE OR REPLACE PROCEDURE enr_GetStudentsForPhotoGrid(IN p_AcademicYear VARCHAR(20), IN p_Term VARCHAR(50),
    IN p_Class VARCHAR(50), IN p_Stream VARCHAR(50), IN p_Category VARCHAR(50), IN p_Search VARCHAR(100))
BEGIN
    SELECT s.StudentId, s.StudentNumber, s.FirstName, s.LastName, s.OtherName AS OtherNames, s.Gender,
           e.Class, e.Stream, e.Category, e.AcademicYear, e.Term
    FROM std_Enrollment e
    JOIN std_StudentMaster s ON s.StudentId = e.StudentId
    WHERE (p_AcademicYear IS NULL OR e.AcademicYear = p_AcademicYear)
      AND (p_Term IS NULL OR e.Term = p_Term)
      AND (p_Class IS NULL OR e.Class = p_Class)
      AND (p_Stream IS NULL OR e.Stream = p_Stream)
      AND (p_Category IS NULL OR e.Category = p_Category)
      AND (p_Search IS NULL OR s.StudentNumber LIKE CONCAT('%', p_Search, '%')
           OR s.FirstName LIKE CONCAT('%', p_Search, '%') OR s.LastName LIKE CONCAT('%', p_Search, '%'))
    ORDER BY e.Class, e.Stream, s.LastName, s.FirstName;
END
GO

-- Five result sets, in this order: academic years, terms, classes, streams, categories.
CREATE OR REPLACE PROCEDURE enr_GetPhotoGridFilterOptions()
BEGIN
    SELECT DISTINCT AcademicYear FROM std_Enrollment ORDER BY AcademicYear DESC;
    SELECT DISTINCT Term FROM std_Enrollment ORDER BY Term;
    SELECT DISTINCT Class FROM std_Enrollment ORDER BY Class;
    SELECT DISTINCT Stream FROM std_Enrollment WHERE Stream IS NOT NULL ORDER BY Stream;
    SELECT DISTINCT Category FROM std_Enrollment WHERE Category IS NOT NULL ORDER BY Category;
END
GO
