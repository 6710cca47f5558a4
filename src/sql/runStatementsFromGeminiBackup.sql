DROP PROCEDURE IF EXISTS runStatementsFromGeminiBackup
GO
CREATE PROCEDURE runStatementsFromGeminiBackup AS
DECLARE @statements VARCHAR(MAX) = (SELECT STRING_AGG(CAST(data AS VARCHAR(MAX)), '; ') WITHIN GROUP (ORDER BY id) FROM gemini_backup);
BEGIN
    EXECUTE (@statements);
END
GO
