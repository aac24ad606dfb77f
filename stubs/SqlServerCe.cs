// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is not to be had off Windows.
// The .sdf named by Data Source is an SQLite file, reached through Mono.Data.Sqlite. Only the
// members that Form1 calls are here.
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection
    {
        SqliteConnection conn;

        public SqlCeConnection(string connectionString)
        {
            // The Password part is accepted and left out, since the SQLite file has none. As with
            // SQL Server Compact, a file that is not there is not created.
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            conn = new SqliteConnection("Data Source=" + builder["Data Source"] + ";FailIfMissing=True");
        }

        public void Open()
        {
            conn.Open();
        }

        public void Close()
        {
            conn.Close();
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(conn.CreateCommand());
        }
    }

    public class SqlCeCommand : IDisposable
    {
        internal SqliteCommand cmd;

        internal SqlCeCommand(SqliteCommand cmd)
        {
            this.cmd = cmd;
        }

        public string CommandText
        {
            get { return cmd.CommandText; }
            // SQL Server Compact takes "insert table (...)" without INTO; SQLite needs it.
            set { cmd.CommandText = Regex.Replace(value, @"^\s*insert\s+(?!into\s)", "insert into ", RegexOptions.IgnoreCase); }
        }

        public SqliteParameterCollection Parameters
        {
            get { return cmd.Parameters; }
        }

        public int ExecuteNonQuery()
        {
            return cmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            cmd.Dispose();
        }
    }

    public class SqlCeDataAdapter : IDisposable
    {
        internal SqliteDataAdapter da;

        public SqlCeDataAdapter(SqlCeCommand selectCommand)
        {
            da = new SqliteDataAdapter(selectCommand.cmd);
        }

        public int Fill(DataSet dataSet)
        {
            return da.Fill(dataSet);
        }

        public int Update(DataSet dataSet)
        {
            return da.Update(dataSet);
        }

        public void Dispose()
        {
            da.Dispose();
        }
    }

    public class SqlCeCommandBuilder
    {
        // The builder hooks the adapter, which then makes the INSERT for each added row.
        public SqlCeCommandBuilder(SqlCeDataAdapter adapter)
        {
            new SqliteCommandBuilder(adapter.da);
        }
    }
}
