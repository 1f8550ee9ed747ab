-- Procedures of the account repositories (AuthRepository) and of LookupRepository, on the Users
-- table that the EF Core user jobs use too.

-- The account row by user name; the password hash is checked by the caller.
CREATE OR REPLACE PROCEDURE usp_User_Login(IN p_Username VARCHAR(100))
BEGIN
    SELECT Id, Username, PasswordHash, Department, Role, Status FROM Users WHERE Username = p_Username;
END
GO

-- Returns 1 when the account was added, 0 when the user name is taken.
CREATE OR REPLACE PROCEDURE usp_User_Register(IN p_Department VARCHAR(100), IN p_Section VARCHAR(100),
    IN p_Role VARCHAR(50), IN p_Username VARCHAR(100), IN p_PasswordHash VARCHAR(200),
    IN p_Email VARCHAR(200), IN p_Telephone VARCHAR(50))
BEGIN
    IF EXISTS (SELECT 1 FROM Users WHERE Username = p_Username) THEN
        SELECT 0 AS Result;
    ELSE
        INSERT INTO Users (Department, Section, Role, Username, PasswordHash, Email, Telephone, Status, IsActive, DateTime, CreatedAt)
        VALUES (p_Department, IFNULL(p_Section, ''), p_Role, p_Username, p_PasswordHash, p_Email, IFNULL(p_Telephone, ''),
                'Pending', 1, NOW(), NOW());
        SELECT 1 AS Result;
    END IF;
END
GO

-- Columns in the order the caller reads them by position.
CREATE OR REPLACE PROCEDURE usp_User_GetPending()
BEGIN
    SELECT Id, IFNULL(Department, ''), Section, IFNULL(Role, ''), IFNULL(Username, ''), Status, DateTime,
           IFNULL(Email, ''), Telephone
    FROM Users WHERE Status = 'Pending' ORDER BY DateTime, Id;
END
GO

CREATE OR REPLACE PROCEDURE usp_User_Approve(IN p_Id INT)
BEGIN
    UPDATE Users SET Status = 'Approved' WHERE Id = p_Id;
    SELECT ROW_COUNT() AS RowsAffected;
END
GO

-- The departments and roles that user accounts hold, each with the id of its first account.
CREATE OR REPLACE PROCEDURE usp_GetDepartments()
BEGIN
    SELECT MIN(Id) AS Id, Department FROM Users
    WHERE Department IS NOT NULL AND Department <> '' GROUP BY Department ORDER BY Department;
END
GO

CREATE OR REPLACE PROCEDURE usp_GetRoles()
BEGIN
    SELECT MIN(Id) AS Id, Role FROM Users WHERE Role IS NOT NULL AND Role <> '' GROUP BY Role ORDER BY Role;
END
GO
