DROP PROCEDURE IF EXISTS createBackupTable
GO
CREATE PROCEDURE createBackupTable AS
BEGIN
    DROP TABLE IF EXISTS gemini_backup;
    CREATE TABLE gemini_backup (id INT, data VARCHAR(4000));
END
GO
