DROP PROCEDURE IF EXISTS mapTestingPlansTable
GO
CREATE PROCEDURE mapTestingPlansTable AS
BEGIN
    INSERT INTO tmp_idmap SELECT 'testplans', planid, COALESCE((SELECT MAX(planid) FROM gemini_testplans), 0) + ROW_NUMBER() OVER (ORDER BY planid) FROM tmp_testplans;
    INSERT INTO gemini_testplans (planid, projectid, planname)
    SELECT m.newid, p.newid, t.planname
    FROM tmp_testplans t JOIN tmp_idmap m ON m.tablename = 'testplans' AND m.oldid = t.planid JOIN tmp_idmap p ON p.tablename = 'projects' AND p.oldid = t.projectid;
END
GO
