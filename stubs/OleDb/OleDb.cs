// Stand-in for the Jet OLE DB provider (System.Data.OleDb), which Mono does not implement: only the members
// that Comport.WriteLog calls. Compiled into communication.dll where the build is not on Windows; it hands the
// work on to SQLite through Mono.Data.Sqlite. The connection string's Data Source names the database file,
// which must exist (make hxdb.mdb from communication/hxdb.sql).
using System.Collections.Generic;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal SqliteConnection Sqlite;

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return Sqlite == null ? ConnectionState.Closed : Sqlite.State; }
        }

        public void Open()
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = ConnectionString;
            // Only Data Source is read here, and the other keys are ignored.
            Sqlite = new SqliteConnection("Data Source=" + builder["Data Source"] + ";FailIfMissing=True");
            Sqlite.Open();
        }

        public void Close()
        {
            // Close before Open throws here, since Sqlite is still null. The real Close does not.
            Sqlite.Close();
        }
    }

    public class OleDbCommand
    {
        private OleDbParameterCollection parameters = new OleDbParameterCollection();

        public OleDbConnection Connection { get; set; }

        public string CommandText { get; set; }

        public OleDbParameterCollection Parameters
        {
            get { return parameters; }
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = new SqliteCommand(CommandText, Connection.Sqlite))
            {
                foreach (KeyValuePair<string, object> parameter in parameters.Values)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }
                return command.ExecuteNonQuery();
            }
        }
    }

    public class OleDbParameterCollection
    {
        internal List<KeyValuePair<string, object>> Values = new List<KeyValuePair<string, object>>();

        public void AddWithValue(string parameterName, object value)
        {
            Values.Add(new KeyValuePair<string, object>(parameterName, value));
        }
    }
}
