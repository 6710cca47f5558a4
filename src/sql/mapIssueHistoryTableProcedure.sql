DROP PROCEDURE IF EXISTS mapIssueHistoryTable
GO
CREATE PROCEDURE mapIssueHistoryTable AS
BEGIN
    INSERT INTO gemini_issuehistory (historyid, issueid, history)
    SELECT COALESCE((SELECT MAX(historyid) FROM gemini_issuehistory), 0) + ROW_NUMBER() OVER (ORDER BY t.historyid), i.newid, t.history
    FROM tmp_issuehistory t JOIN tmp_idmap i ON i.tablename = 'issues' AND i.oldid = t.issueid;
END
GO
