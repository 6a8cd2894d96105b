-- PCLog: the event log that Comport.WriteLog writes (make hxdb.mdb: sqlite3 hxdb.mdb < hxdb.sql)
CREATE TABLE PCLog ([DateTime] TEXT, Username TEXT, Event TEXT, Result TEXT, Remark TEXT);
