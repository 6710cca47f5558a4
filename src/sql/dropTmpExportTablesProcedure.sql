DROP PROCEDURE IF EXISTS dropTmpExportTables
GO
CREATE PROCEDURE dropTmpExportTables AS
BEGIN
    DROP TABLE IF EXISTS tmp_projects, tmp_issues, tmp_issuehistory, tmp_testplans, tmp_testcases, tmp_idmap;
END
GO
