EXEC createBackupTable
GO
INSERT INTO gemini_backup VALUES (1, 'CREATE TABLE tmp_projects (projectid NUMERIC(10,0), projectcode VARCHAR(4000), projectname VARCHAR(4000)); CREATE TABLE tmp_issues (issueid NUMERIC(10,0), projectid NUMERIC(10,0), parentissueid NUMERIC(10,0), summary VARCHAR(4000)); CREATE TABLE tmp_issuehistory (historyid NUMERIC(10,0), issueid NUMERIC(10,0), history VARCHAR(4000)); CREATE TABLE tmp_testplans (planid NUMERIC(10,0), projectid NUMERIC(10,0), planname VARCHAR(4000)); CREATE TABLE tmp_testcases (caseid NUMERIC(10,0), planid NUMERIC(10,0), issueid NUMERIC(10,0))')
GO
INSERT INTO gemini_backup
SELECT (SELECT COUNT(*) FROM gemini_backup) + ROW_NUMBER() OVER (ORDER BY projectid),
    CONCAT('INSERT INTO tmp_projects VALUES (', projectid, ',''', REPLACE(projectcode, '''',''''''), ''',''', REPLACE(projectname, '''',''''''), ''')')
FROM gemini_projects WHERE projectid IN (@@@projectList@@@)
GO
INSERT INTO gemini_backup
SELECT (SELECT COUNT(*) FROM gemini_backup) + ROW_NUMBER() OVER (ORDER BY issueid),
    CONCAT('INSERT INTO tmp_issues VALUES (', issueid, ',', projectid, ',', COALESCE(CAST(parentissueid AS VARCHAR(20)), 'NULL'), ',''', REPLACE(summary, '''',''''''), ''')')
FROM gemini_issues WHERE projectid IN (@@@projectList@@@)
GO
INSERT INTO gemini_backup
SELECT (SELECT COUNT(*) FROM gemini_backup) + ROW_NUMBER() OVER (ORDER BY historyid),
    CONCAT('INSERT INTO tmp_issuehistory VALUES (', historyid, ',', issueid, ',''', REPLACE(history, '''',''''''), ''')')
FROM gemini_issuehistory WHERE issueid IN (SELECT issueid FROM gemini_issues WHERE projectid IN (@@@projectList@@@))
GO
INSERT INTO gemini_backup
SELECT (SELECT COUNT(*) FROM gemini_backup) + ROW_NUMBER() OVER (ORDER BY planid),
    CONCAT('INSERT INTO tmp_testplans VALUES (', planid, ',', projectid, ',''', REPLACE(planname, '''',''''''), ''')')
FROM gemini_testplans WHERE projectid IN (@@@projectList@@@)
GO
INSERT INTO gemini_backup
SELECT (SELECT COUNT(*) FROM gemini_backup) + ROW_NUMBER() OVER (ORDER BY caseid),
    CONCAT('INSERT INTO tmp_testcases VALUES (', caseid, ',', planid, ',', COALESCE(CAST(issueid AS VARCHAR(20)), 'NULL'), ')')
FROM gemini_testcases WHERE planid IN (SELECT planid FROM gemini_testplans WHERE projectid IN (@@@projectList@@@))
GO
EXEC createBackupInserts
GO
