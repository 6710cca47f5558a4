DROP PROCEDURE IF EXISTS createIdMappingTable
GO
CREATE PROCEDURE createIdMappingTable AS
BEGIN
    DROP TABLE IF EXISTS tmp_idmap;
    CREATE TABLE tmp_idmap (tablename VARCHAR(50), oldid NUMERIC(10,0), newid INT);
END
GO
