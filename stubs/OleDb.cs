// Stand-in for the OLE DB providers, which Mono does not implement. Compiled into the program, it
// takes the place of System.Data.OleDb. Microsoft.Jet.OLEDB.4.0 opens the Access file named by
// Data Source, here an SQLite file, through Mono.Data.Sqlite; SQLOLEDB hands the server, login
// and catalog to a MariaDB server through MySqlConnector. Only the members that Form1 calls are here.
using System;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;
using MySqlConnector;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal DbConnection conn;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            if (builder["Provider"].ToString().StartsWith("Microsoft.Jet.OLEDB", StringComparison.OrdinalIgnoreCase))
                conn = new SqliteConnection("Data Source=" + builder["Data Source"] + ";FailIfMissing=True");
            else
                conn = new MySqlConnection("Server=" + builder["Data Source"] + ";User ID=" + builder["User ID"] +
                    ";Password=" + builder["Password"] + ";Database=" + builder["Initial Catalog"]);
        }

        public void Open()
        {
            conn.Open();
        }

        public void Close()
        {
            conn.Close();
        }
    }

    public class OleDbCommand : IDisposable
    {
        DbCommand cmd;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            cmd = connection.conn.CreateCommand();
            cmd.CommandText = cmdText;
        }

        public OleDbDataReader ExecuteReader()
        {
            // The rows are read at once, so that the connection is free for the next reader while
            // this one is still open, as the OLE DB providers allow.
            DataTable table = new DataTable();
            using (DbDataReader reader = cmd.ExecuteReader())
                table.Load(reader);
            return new OleDbDataReader(table.CreateDataReader());
        }

        public void Dispose()
        {
            cmd.Dispose();
        }
    }

    public class OleDbDataReader
    {
        DataTableReader reader;

        internal OleDbDataReader(DataTableReader reader)
        {
            this.reader = reader;
        }

        public object this[string name]
        {
            get { return reader[name]; }
        }

        public bool Read()
        {
            return reader.Read();
        }

        public int GetInt32(int i)
        {
            return Convert.ToInt32(reader[i]);
        }

        public void Close()
        {
            reader.Close();
        }
    }
}
