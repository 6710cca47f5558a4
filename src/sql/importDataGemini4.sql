EXEC dropTmpExportTables
GO
EXEC runStatementsFromGeminiBackup
GO
EXEC createIdMappingTable
GO
INSERT INTO tmp_idmap SELECT 'projects', projectid, COALESCE((SELECT MAX(projectid) FROM gemini_projects), 0) + ROW_NUMBER() OVER (ORDER BY projectid) FROM tmp_projects
GO
INSERT INTO tmp_idmap SELECT 'issues', issueid, COALESCE((SELECT MAX(issueid) FROM gemini_issues), 0) + ROW_NUMBER() OVER (ORDER BY issueid) FROM tmp_issues
GO
EXEC mapForeignKeysFromSameTable
GO
INSERT INTO gemini_projects (projectid, projectcode, projectname, templateid)
SELECT m.newid, t.projectcode, t.projectname, @@@templateId@@@
FROM tmp_projects t JOIN tmp_idmap m ON m.tablename = 'projects' AND m.oldid = t.projectid
GO
INSERT INTO gemini_issues (issueid, projectid, parentissueid, summary)
SELECT m.newid, p.newid, t.parentissueid, t.summary
FROM tmp_issues t JOIN tmp_idmap m ON m.tablename = 'issues' AND m.oldid = t.issueid JOIN tmp_idmap p ON p.tablename = 'projects' AND p.oldid = t.projectid
GO
EXEC mapIssueHistoryTable
GO
EXEC mapTestingPlansTable
GO
EXEC mapTestingCasesTable
GO
EXEC dropTmpExportTables
GO
