EXEC createBackupTable
GO
INSERT INTO gemini_backup VALUES (1, 'CREATE TABLE tmp_projects (projid NUMERIC(10,0), projcode VARCHAR(4000), projname VARCHAR(4000)); CREATE TABLE tmp_issues (issueid NUMERIC(10,0), projid NUMERIC(10,0), parentissueid NUMERIC(10,0), summary VARCHAR(4000)); CREATE TABLE tmp_issuehistory (historyid NUMERIC(10,0), issueid NUMERIC(10,0), history VARCHAR(4000))')
GO
INSERT INTO gemini_backup
SELECT (SELECT COUNT(*) FROM gemini_backup) + ROW_NUMBER() OVER (ORDER BY projid),
    CONCAT('INSERT INTO tmp_projects VALUES (', projid, ',''', REPLACE(projcode, '''',''''''), ''',''', REPLACE(projname, '''',''''''), ''')')
FROM gemini.projects WHERE projid IN (@@@projectList@@@)
GO
INSERT INTO gemini_backup
SELECT (SELECT COUNT(*) FROM gemini_backup) + ROW_NUMBER() OVER (ORDER BY issueid),
    CONCAT('INSERT INTO tmp_issues VALUES (', issueid, ',', projid, ',', COALESCE(CAST(parentissueid AS VARCHAR(20)), 'NULL'), ',''', REPLACE(summary, '''',''''''), ''')')
FROM gemini.issues WHERE projid IN (@@@projectList@@@)
GO
INSERT INTO gemini_backup
SELECT (SELECT COUNT(*) FROM gemini_backup) + ROW_NUMBER() OVER (ORDER BY historyid),
    CONCAT('INSERT INTO tmp_issuehistory VALUES (', historyid, ',', issueid, ',''', REPLACE(history, '''',''''''), ''')')
FROM gemini.issuehistory WHERE issueid IN (SELECT issueid FROM gemini.issues WHERE projid IN (@@@projectList@@@))
GO
EXEC createBackupInserts
GO
