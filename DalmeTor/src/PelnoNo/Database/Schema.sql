-- SQL bootstrap, run by DatabaseInitializationService on every start. Written for the database
-- behind the SQL Server stand-in (MariaDB); batches are split on lines that hold only GO.
-- $(DatabaseName) is the database named in the LocalConnection connection string.
CREATE DATABASE IF NOT EXISTS $(DatabaseName)
GO
USE $(DatabaseName)
GO

-- ==================== EF CORE ====================
CREATE TABLE IF NOT EXISTS __EFMigrationsHistory (
    MigrationId VARCHAR(150) NOT NULL PRIMARY KEY,
    ProductVersion VARCHAR(32) NOT NULL
)
GO

-- ==================== USERS (EF Core, AuthRepository) ====================
CREATE TABLE IF NOT EXISTS Users (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Username VARCHAR(100) NULL,
    FullName VARCHAR(200) NULL,
    Email VARCHAR(200) NULL,
    PasswordHash VARCHAR(200) NULL,
    Role VARCHAR(50) NULL,
    Department VARCHAR(100) NULL,
    Section VARCHAR(100) NOT NULL DEFAULT '',
    Telephone VARCHAR(50) NOT NULL DEFAULT '',
    Status VARCHAR(20) NULL,
    IsActive BOOLEAN NOT NULL DEFAULT 1,
    DateTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    CreatedAt DATETIME NULL,
    UpdatedAt DATETIME NULL,
    LastLogin DATETIME NULL
)
GO

-- ==================== HOLIDAYS ====================
CREATE TABLE IF NOT EXISTS Holidays (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Date DATETIME NULL,
    Description VARCHAR(500) NULL,
    Title VARCHAR(200) NULL,
    StartDate DATETIME NOT NULL,
    EndDate DATETIME NOT NULL,
    Type VARCHAR(50) NULL,
    IsActive BOOLEAN NOT NULL DEFAULT 1,
    CreatedAt DATETIME NULL,
    UpdatedAt DATETIME NULL
)
GO

-- ==================== DASHBOARD COUNTS ====================
CREATE TABLE IF NOT EXISTS AsstPaperComponents (
    ComponentId INT AUTO_INCREMENT PRIMARY KEY,
    IsActive BOOLEAN NOT NULL DEFAULT 1
)
GO

CREATE TABLE IF NOT EXISTS FinInvoices (
    InvoiceId INT AUTO_INCREMENT PRIMARY KEY,
    InvoiceNumber VARCHAR(50) NOT NULL,
    StudentNumber VARCHAR(50) NOT NULL,
    InvoiceDate DATETIME NOT NULL,
    DueDate DATETIME NOT NULL,
    Status VARCHAR(50) NOT NULL DEFAULT 'DRAFT',
    SubTotal DECIMAL(18,2) NOT NULL DEFAULT 0,
    Discount DECIMAL(18,2) NOT NULL DEFAULT 0,
    Total DECIMAL(18,2) NOT NULL DEFAULT 0,
    PaidAmount DECIMAL(18,2) NOT NULL DEFAULT 0,
    Balance DECIMAL(18,2) NOT NULL DEFAULT 0,
    Remarks VARCHAR(500) NULL,
    ModifiedDate DATETIME NULL,
    Username VARCHAR(50) NULL,
    StudentTermId INT NULL
)
GO

-- ==================== API VERSIONS ====================
CREATE TABLE IF NOT EXISTS ApiVersions (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    VersionNumber VARCHAR(20) NOT NULL UNIQUE,
    VersionType VARCHAR(20) NOT NULL,
    Status VARCHAR(20) NOT NULL,
    IsDefault BOOLEAN NOT NULL DEFAULT 0,
    SortOrder INT NOT NULL DEFAULT 0,
    DeprecatedAt DATETIME NULL,
    RetiredAt DATETIME NULL
)
GO

CREATE TABLE IF NOT EXISTS ApiEndpoints (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    ControllerName VARCHAR(100) NOT NULL,
    ActionName VARCHAR(100) NOT NULL,
    HttpMethod VARCHAR(10) NOT NULL,
    RouteTemplate VARCHAR(200) NULL,
    ApiVersion VARCHAR(20) NOT NULL,
    FeatureKey VARCHAR(100) NULL,
    Status VARCHAR(20) NOT NULL,
    ReplacementEndpoint VARCHAR(200) NULL,
    CreatedAt DATETIME NOT NULL
)
GO

-- ==================== ADMIN PROCEDURE TABLES ====================
CREATE TABLE IF NOT EXISTS asst_Subject (
    SubjectId INT AUTO_INCREMENT PRIMARY KEY,
    SubjectCode VARCHAR(20) NOT NULL UNIQUE,
    SubjectName VARCHAR(100) NOT NULL
)
GO

CREATE TABLE IF NOT EXISTS asst_TermSettings (
    TermId INT AUTO_INCREMENT PRIMARY KEY,
    AcademicYear VARCHAR(20) NOT NULL,
    Term VARCHAR(50) NOT NULL,
    TermBegin DATETIME NOT NULL,
    TermEnd DATETIME NOT NULL,
    NextTermBegin DATETIME NOT NULL,
    UNIQUE (AcademicYear, Term)
)
GO

CREATE TABLE IF NOT EXISTS sch_GradeDescriptor (
    DescriptorId INT AUTO_INCREMENT PRIMARY KEY,
    Grade VARCHAR(5) NOT NULL,
    DescriptorName VARCHAR(50) NOT NULL,
    GradeLevel VARCHAR(50) NOT NULL,
    MinMark DECIMAL(5,2) NOT NULL,
    MaxMark DECIMAL(5,2) NOT NULL,
    SortOrder INT NOT NULL DEFAULT 0,
    IsActive BOOLEAN NOT NULL DEFAULT 1
)
GO

-- Read by position through SELECT *: keep the column order.
CREATE TABLE IF NOT EXISTS sch_GradeRemark (
    RemarkId INT AUTO_INCREMENT PRIMARY KEY,
    DescriptorId INT NOT NULL,
    MinMark DECIMAL(5,2) NOT NULL,
    MaxMark DECIMAL(5,2) NOT NULL,
    RemarkText VARCHAR(200) NOT NULL,
    IsActive BOOLEAN NOT NULL DEFAULT 1
)
GO

CREATE TABLE IF NOT EXISTS asst_GradeScale (
    GradeId INT AUTO_INCREMENT PRIMARY KEY,
    Grade VARCHAR(1) NOT NULL,
    MinMark DECIMAL(5,2) NOT NULL,
    MaxMark DECIMAL(5,2) NOT NULL,
    GradeLevel VARCHAR(50) NULL,
    LevelType VARCHAR(50) NULL,
    Descriptor VARCHAR(50) NULL,
    Remark VARCHAR(200) NULL
)
GO

CREATE TABLE IF NOT EXISTS asst_Comment (
    CommentId INT AUTO_INCREMENT PRIMARY KEY,
    AcademicYear VARCHAR(20) NOT NULL,
    Term VARCHAR(50) NOT NULL,
    Class VARCHAR(50) NULL,
    CommentType VARCHAR(50) NOT NULL,
    MinMark DECIMAL(5,2) NOT NULL,
    MaxMark DECIMAL(5,2) NOT NULL,
    CommentText VARCHAR(500) NOT NULL,
    IsActive BOOLEAN NOT NULL DEFAULT 1
)
GO


-- ==================== COMMENTS (CommentRepository) ====================
CREATE TABLE IF NOT EXISTS CommentDescriptors (
    CommentDescriptorId INT AUTO_INCREMENT PRIMARY KEY,
    AcademicYear INT NOT NULL,
    Term VARCHAR(50) NOT NULL,
    Class VARCHAR(50) NOT NULL,
    CommentType VARCHAR(100) NOT NULL,
    IsActive BOOLEAN NOT NULL DEFAULT 1
)
GO

CREATE TABLE IF NOT EXISTS CommentTexts (
    CommentTextId INT AUTO_INCREMENT PRIMARY KEY,
    CommentDescriptorId INT NOT NULL,
    Text VARCHAR(1000) NOT NULL,
    MinMark DECIMAL(5,2) NOT NULL,
    MaxMark DECIMAL(5,2) NOT NULL,
    IsActive BOOLEAN NOT NULL DEFAULT 1,
    INDEX IX_CommentTexts_CommentDescriptorId (CommentDescriptorId)
)
GO

CREATE TABLE IF NOT EXISTS CommentTypes (
    CommentTypeId INT AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(100) NOT NULL UNIQUE
)
GO

-- ==================== STAFF (StaffMasterService) ====================
CREATE TABLE IF NOT EXISTS Staff (
    StaffId INT AUTO_INCREMENT PRIMARY KEY,
    StaffNumber VARCHAR(20) NOT NULL DEFAULT '',
    FirstName VARCHAR(100) NOT NULL,
    LastName VARCHAR(100) NOT NULL,
    Department VARCHAR(100) NULL,
    Designation VARCHAR(100) NULL,
    Status VARCHAR(20) NOT NULL DEFAULT 'Active'
)
GO

CREATE TABLE IF NOT EXISTS SubjectAllocations (
    AllocationId INT AUTO_INCREMENT PRIMARY KEY,
    StaffId INT NOT NULL,
    SubjectCode VARCHAR(20) NOT NULL,
    AcademicYear VARCHAR(20) NOT NULL,
    Term VARCHAR(20) NOT NULL,
    Class VARCHAR(50) NOT NULL,
    Stream VARCHAR(50) NULL,
    Category VARCHAR(50) NULL,
    FOREIGN KEY (StaffId) REFERENCES Staff (StaffId) ON DELETE CASCADE
)
GO

-- ==================== STUDENTS (StudentPhotoService) ====================
CREATE TABLE IF NOT EXISTS std_StudentMaster (
    StudentId INT AUTO_INCREMENT PRIMARY KEY,
    StudentNumber VARCHAR(50) NOT NULL UNIQUE,
    FirstName VARCHAR(100) NOT NULL,
    LastName VARCHAR(100) NOT NULL,
    OtherName VARCHAR(100) NULL,
    Gender VARCHAR(20) NULL,
    DefaultClass VARCHAR(50) NULL,
    DefaultStream VARCHAR(50) NULL,
    DefaultHouse VARCHAR(50) NULL,
    Category VARCHAR(50) NULL,
    Status VARCHAR(20) NOT NULL DEFAULT 'ACTIVE'
)
GO

-- A student's class, stream and category in one term of an academic year.
CREATE TABLE IF NOT EXISTS std_Enrollment (
    EnrollmentId INT AUTO_INCREMENT PRIMARY KEY,
    StudentId INT NOT NULL,
    AcademicYear VARCHAR(20) NOT NULL,
    Term VARCHAR(50) NOT NULL,
    Class VARCHAR(50) NOT NULL,
    Stream VARCHAR(50) NULL,
    Category VARCHAR(50) NULL
)
GO
