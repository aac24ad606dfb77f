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
        // As with the OLE DB providers, a connection serves one open reader at a time.
        internal OleDbDataReader openReader;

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
            openReader = null;
            conn.Close();
        }
    }

    public class OleDbCommand : IDisposable
    {
        DbCommand cmd;
        OleDbConnection connection;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            this.connection = connection;
            cmd = connection.conn.CreateCommand();
            cmd.CommandText = cmdText;
        }

        public OleDbDataReader ExecuteReader()
        {
            if (connection.openReader != null)
                throw new InvalidOperationException("This connection already has an open reader; close it first.");
            // The rows are read at once, so that the reader still reads after its command is
            // disposed, as Form1 does.
            DataTable table = new DataTable();
            using (DbDataReader reader = cmd.ExecuteReader())
                table.Load(reader);
            connection.openReader = new OleDbDataReader(table.CreateDataReader(), connection);
            return connection.openReader;
        }

        public void Dispose()
        {
            cmd.Dispose();
        }
    }

    public class OleDbDataReader
    {
        DataTableReader reader;
        OleDbConnection connection;

        internal OleDbDataReader(DataTableReader reader, OleDbConnection connection)
        {
            this.reader = reader;
            this.connection = connection;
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
            if (connection.openReader == this)
                connection.openReader = null;
            reader.Close();
        }
    }
}
