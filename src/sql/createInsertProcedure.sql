DROP PROCEDURE IF EXISTS createBackupInserts
GO
CREATE PROCEDURE createBackupInserts AS
BEGIN
    UPDATE gemini_backup SET data = CONCAT('INSERT INTO gemini_backup VALUES (', id, ', ''', REPLACE(data, '''', ''''''), ''')');
    INSERT INTO gemini_backup VALUES (0, 'DROP TABLE IF EXISTS gemini_backup; CREATE TABLE gemini_backup (id INT, data VARCHAR(4000))');
END
GO
