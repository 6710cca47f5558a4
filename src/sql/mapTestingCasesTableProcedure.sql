DROP PROCEDURE IF EXISTS mapTestingCasesTable
GO
CREATE PROCEDURE mapTestingCasesTable AS
BEGIN
    INSERT INTO gemini_testcases (caseid, planid, issueid)
    SELECT COALESCE((SELECT MAX(caseid) FROM gemini_testcases), 0) + ROW_NUMBER() OVER (ORDER BY t.caseid), p.newid, i.newid
    FROM tmp_testcases t JOIN tmp_idmap p ON p.tablename = 'testplans' AND p.oldid = t.planid LEFT JOIN tmp_idmap i ON i.tablename = 'issues' AND i.oldid = t.issueid;
END
GO
