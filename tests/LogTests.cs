/*
 * Tests that Comport.WriteLog adds PCLog rows to hxdb.mdb in the working directory. Each test gets
 * an empty temporary directory as CurrentDirectory, and results are checked through the sqlite3
 * command-line tool. CurrentDirectory is process-wide, so these tests depend on the assembly-wide
 * switch in SerialTests that disables parallel test runs.
 */
using System;
using System.IO;
using communication;
using Xunit;

namespace Tests
{
    //WriteLog 在工作目录的 hxdb.mdb 中写 PCLog 表（非 Windows 经 stubs/OleDb 写入 SQLite）
    public class LogTests : IDisposable
    {
        private string before = Environment.CurrentDirectory;
        private string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public LogTests()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
        }

        public void Dispose()
        {
            // The original directory is restored before the delete, since the process cannot be
            // left inside a removed directory.
            Environment.CurrentDirectory = before;
            Directory.Delete(dir, true);
        }

        private string Sqlite3(string sql)
        {
            // In sqlite3's default output each row is printed on its own line, with its columns
            // joined by '|'.
            return Processes.Run("sqlite3", "hxdb.mdb \"" + sql + "\"", dir);
        }

        [Fact]
        public void WriteLogAddsRowsInOrder()
        {
            Sqlite3(".read '" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hxdb.sql") + "'");
            Comport.Username = "admin";
            Comport.WriteLog("Open port", "Ok", "COM1");
            Comport.Username = "user";
            Comport.WriteLog("Read EEPROM", "ERR", "");
            Assert.Equal("admin|Open port|Ok|COM1\nuser|Read EEPROM|ERR|\n", Sqlite3("select Username, Event, Result, Remark from PCLog order by rowid"));
            // An empty output means every row was given a DateTime value.
            Assert.Equal("", Sqlite3("select 1 from PCLog where [DateTime] is null or [DateTime] = ''"));
        }

        [Fact]
        public void WriteLogWithoutTableOrFileWritesNothing()
        {
            // Without the file, WriteLog neither throws nor creates hxdb.mdb.
            Comport.WriteLog("Open port", "Ok", "COM1");
            Assert.False(File.Exists("hxdb.mdb"));
            Sqlite3("create table Other (a)");
            Comport.WriteLog("Open port", "Ok", "COM1");
            // A database without a PCLog table is left as it was: WriteLog creates no table.
            Assert.Equal("Other\n", Sqlite3(".tables"));
        }
    }
}
