DROP PROCEDURE IF EXISTS mapForeignKeysFromSameTable
GO
CREATE PROCEDURE mapForeignKeysFromSameTable AS
BEGIN
    UPDATE tmp_issues SET parentissueid = (SELECT newid FROM tmp_idmap WHERE tablename = 'issues' AND oldid = tmp_issues.parentissueid);
END
GO
