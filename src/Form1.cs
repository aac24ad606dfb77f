/*
 * Copies data from a source database (an Access file or a SQL Server catalog) into a SQL Server
 * Compact database, using settings from PDA.ini in the program's folder. Form1_Shown opens both
 * connections and only then starts backgroundWorker1. The worker empties each target table, reads
 * matching rows from the source and inserts them, and drives the progress bar per row. The worker
 * and the completion handler share conn, sconn and lastXm. Whichever way the worker ends, the
 * completion handler reports the result and closes the form.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Data.SqlServerCe;
using System.Data.OleDb;
using System.Data;
using System.Windows.Forms;

namespace DbToPPC
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Target SQL Server Compact connection, opened in Form1_Shown and written to by every copy
        /// step in the worker.
        /// </summary>
        SqlCeConnection conn;
        /// <summary>
        /// Source OLE DB connection, opened in Form1_Shown and only read from.
        /// </summary>
        OleDbConnection sconn;
        //以下是INI文件操作
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        /// <summary>
        /// Copies the key's value into retVal, at most size characters including the terminator, or
        /// def when the key is absent.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public Form1()
        {
            InitializeComponent();
        }

        public void IniWritevalue(string Section, string Key, string value)
        {
            // Always targets PDA.ini in the startup folder; the Win32 call creates the file or
            // section if it does not exist.
            WritePrivateProfileString(Section, Key, value, Application.StartupPath + "\\PDA.ini");
        }

        public string IniReadvalue(string Section, string Key)
        {
            // With a 255-character buffer, longer values come back cut to 254 characters.
            StringBuilder temp = new StringBuilder(255);
            // A missing key or file yields "" because of the empty default, so callers test for ""
            // rather than null.
            GetPrivateProfileString(Section, Key, "", temp, 255, Application.StartupPath + "\\PDA.ini");
            return temp.ToString();
        }
        //process function

        private void Form1_Shown(object sender, EventArgs e)
        {
            string dbFile = IniReadvalue("PDAOUT", "DBPATH");
            // On either open failure the handler returns before RunWorkerAsync, so nothing is
            // copied and the form stays open.
            try
            {
                conn = new SqlCeConnection(@"Data Source = " + dbFile + "; Password ='<db-password>'");
                conn.Open();
            }
            catch
            {
                MessageBox.Show("目标数据库打开失败！", "错误");
                return;
            }
            try
            {
                string sfType = IniReadvalue("PDAOUT", "SDBTYPE");
                string sdb;
                // SDBTYPE "2" selects an Access file through Jet; any other value, including a
                // missing key, selects SQL Server.
                switch (sfType)
                {
                    case "2":
                        sdb = IniReadvalue("PDAOUT", "SDBPATH");
                        sconn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + sdb);
                        break;
                    default:
                        sdb = IniReadvalue("PDAOUT", "SDBSERVER");
                        string sdbUser = IniReadvalue("PDAOUT", "SDBUSER");
                        string sdbPwd = IniReadvalue("PDAOUT", "SDBPWD");
                        // The catalog is always gtcadre; only server, user and password come from
                        // the ini file.
                        sconn = new OleDbConnection("Provider=SQLOLEDB.1;Password=" + sdbPwd + ";Persist Security Info=True;User ID=" + sdbUser + ";Initial Catalog=gtcadre;Data Source=" + sdb);
                        break;
                }
                sconn.Open();
            }
            catch
            {
                MessageBox.Show("源数据库打开失败！", "错误");
                return;
            }
            // The 2000 argument reaches DoWork as e.Argument, which DoWork does not read.
            backgroundWorker1.RunWorkerAsync(2000);
        }

        private void backgroundWorker1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // Receives the percentages from ReportProgress, computed as rows done over the source
            // table's total row count.
            progressBar1.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Replaces every row of the target tb_photo with cadreid and photo taken from source
        /// tb_cadre, filtered by sSQL.
        /// </summary>
        private void CopyPhoto(string sSQL)
        {

            int i;
            SqlCeCommand sqlcmd = null;
            SqlCeDataAdapter sqlda = null;
            //删除
            sqlcmd = conn.CreateCommand();
            sqlcmd.CommandText = "delete FROM tb_photo";
            sqlcmd.ExecuteNonQuery();
            sqlcmd.Dispose();
            sqlcmd = conn.CreateCommand();
            // Selecting from the just-emptied table gives the DataSet its schema and gives the
            // adapter the select command the command builder needs.
            sqlcmd.CommandText = "SELECT * FROM tb_photo";
            sqlcmd.ExecuteNonQuery();
            sqlda = new SqlCeDataAdapter(sqlcmd);
            DataSet ds = new DataSet();
            sqlda.Fill(ds);
            string sql = "select count(cadreid) as cx from tb_cadre";
            OleDbCommand odbcmd = new OleDbCommand(sql, sconn);
            OleDbDataReader sqldr = odbcmd.ExecuteReader();
            sqldr.Read();
            // ncount counts all source rows, ignoring sSQL, so with a filter the bar can finish
            // below 100; e.g. row 50 of 200 gives (int)(50f/200*100) = 25.
            int ncount = sqldr.GetInt32(0);
            odbcmd.Dispose();
            sqldr.Close();

            sql = "select cadreid,photo from tb_cadre" + sSQL;
            odbcmd = new OleDbCommand(sql, sconn);
            sqldr = odbcmd.ExecuteReader();
            i = 0;
            while (sqldr.Read())
            {
                DataRow dataRow = ds.Tables[0].NewRow();
                i++;
                int pos = (int)((float)i / ncount * 100);
                // The row is added before its fields are set; DataRow values can still be assigned
                // once it is in the table.
                ds.Tables[0].Rows.Add(dataRow);
                dataRow["cadreid"] = sqldr["cadreid"];
                dataRow["photo"] = sqldr["photo"];
                backgroundWorker1.ReportProgress(pos);
            }
            SqlCeCommandBuilder sqlceCommandBuilder = new SqlCeCommandBuilder(sqlda);
            // Here all rows are inserted in one Update at the end, unlike CopyDb, which updates
            // after each row.
            sqlda.Update(ds);
            sqlda.Dispose();
            sqlcmd.Dispose();
            sqldr.Close();
            odbcmd.Dispose();
        }

        /// <summary>
        /// stable names the target table and the source table counted by sid; dtable names the
        /// source table rows are read from, and sSQL is a where clause with a leading space, or "".
        /// </summary>
        private void CopyDb(string stable, string dtable, string sSQL, string sid)
        {
            int i, j;
            SqlCeCommand sqlcmd = null;
            SqlCeDataAdapter sqlda = null;
            //删除
            sqlcmd = conn.CreateCommand();
            sqlcmd.CommandText = "delete FROM " + stable;
            sqlcmd.ExecuteNonQuery();
            sqlcmd.Dispose();
            sqlcmd = conn.CreateCommand();
            sqlcmd.CommandText = "SELECT * FROM " + stable;
            sqlcmd.ExecuteNonQuery();
            sqlda = new SqlCeDataAdapter(sqlcmd);
            DataSet ds = new DataSet();
            sqlda.Fill(ds);
            string sql = "select count(" + sid + ") as cx from " + stable;
            OleDbCommand odbcmd = new OleDbCommand(sql, sconn);
            OleDbDataReader sqldr = odbcmd.ExecuteReader();
            sqldr.Read();
            int ncount = sqldr.GetInt32(0);
            odbcmd.Dispose();
            sqldr.Close();

            string colName = "";
            // Builds the source select list from the target's columns, leaving out GbDesc, zjdm
            // and xldm in any letter case; e.g. CadreID, xm, zjdm gives "CadreID,xm".
            for (j = 0; j < ds.Tables[0].Columns.Count; j++)
            {
                if (string.Compare(ds.Tables[0].Columns[j].ColumnName, "GbDesc", true) != 0 && 
                    string.Compare(ds.Tables[0].Columns[j].ColumnName, "zjdm", true) != 0 && 
                    string.Compare(ds.Tables[0].Columns[j].ColumnName, "xldm", true) != 0)
                {
                    if (colName != "") colName += "," + ds.Tables[0].Columns[j].ColumnName;
                    else colName = ds.Tables[0].Columns[j].ColumnName;


                }
            }
            sql = "select " + colName + " from " + dtable + sSQL;
            odbcmd = new OleDbCommand(sql, sconn);
            sqldr = odbcmd.ExecuteReader();
            // The builder must exist before the first Update so the adapter can produce an insert
            // command from the select.
            SqlCeCommandBuilder sqlceCommandBuilder = new SqlCeCommandBuilder(sqlda);
            i = 0;
            while (sqldr.Read())
            {
                DataRow dataRow = ds.Tables[0].NewRow();
                for (j = 0; j < ds.Tables[0].Columns.Count; j++)
                {
                    colName = ds.Tables[0].Columns[j].ColumnName;
                    // For tb_cadre these three columns stay unset during the copy; zjdm and xldm
                    // are filled by the lookups after the loop.
                    if (string.Compare(stable, "tb_cadre", true) == 0 && string.Compare(colName, "zjdm", true) == 0 ||
                          string.Compare(stable, "tb_cadre", true) == 0 && string.Compare(colName, "GbDesc", true) == 0 ||
                          string.Compare(stable, "tb_cadre", true) == 0 && string.Compare(colName, "xldm", true) == 0)
                        continue;
                    // In tb_cadre the target classid column takes the source value named ctype.
                    if (string.Compare(stable, "tb_cadre", true) == 0 && string.Compare(colName, "classid", true) == 0)
                        dataRow[colName] = sqldr["ctype"];
                    else
                        dataRow[colName] = sqldr[colName];
                }
                i++;
                int pos = (int)((float)i / ncount * 100);
                ds.Tables[0].Rows.Add(dataRow);
                //只更新干部表名称
                if (stable == "tb_cadre")
                    lastXm = sqldr["xm"].ToString();
                // Only the newly added row is pending, so each Update inserts one row; a failing
                // insert throws out of DoWork and ends the worker with e.Error while lastXm still
                // names that cadre.
                sqlda.Update(ds);
                backgroundWorker1.ReportProgress(pos);
            }
            sqldr.Close();

            // Reuses sqlcmd, the adapter's select command, after the copy loop, changing its text
            // and clearing its parameters for each lookup row.
            if (string.Compare(stable, "tb_cadre", true) == 0)
            {
                //职级代码等没有转换成功，还需要再另外更新一次
                odbcmd.Dispose();
                sql = "select * from tb_zj";
                odbcmd = new OleDbCommand(sql, sconn);
                sqldr = odbcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    // For each tb_zj row, every cadre whose zwjb equals zjmc gets zjdm set to
                    // level1.
                    sqlcmd.CommandText = "update tb_cadre set zjdm=@zjdm where zwjb=@zwjb";
                    sqlcmd.Parameters.Clear();
                    sqlcmd.Parameters.AddWithValue("@zjdm", sqldr["level1"]);
                    sqlcmd.Parameters.AddWithValue("@zwjb", sqldr["zjmc"].ToString());
                    sqlcmd.ExecuteNonQuery();
                }
                sqldr.Close();
                odbcmd.Dispose();
                sql = "select * from tb_xl";
                odbcmd = new OleDbCommand(sql, sconn);
                sqldr = odbcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    // For each tb_xl row, every cadre whose gxl equals xl gets xldm set to v.
                    sqlcmd.CommandText = "update tb_cadre set xldm=@xldm where gxl=@gxl";
                    sqlcmd.Parameters.Clear();
                    sqlcmd.Parameters.AddWithValue("@xldm", sqldr["v"]);
                    sqlcmd.Parameters.AddWithValue("@gxl", sqldr["xl"].ToString());
                    sqlcmd.ExecuteNonQuery();
                }
                sqldr.Close();


            }
            odbcmd.Dispose();

            sqlda.Dispose();
            sqlcmd.Dispose();

        }


        /// <summary>
        /// Runs on a worker thread: copies cadres, departments, cadre nodes and positions, then the
        /// optional tables chosen by CONTENT, then tb_conf settings; any exception ends it with
        /// e.Error.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            backgroundWorker1.ReportProgress(0);
            string smethod = IniReadvalue("PDAOUT", "Method");
            string csdwid = "";
            string sSQL = "";
            // With Method PART and DWID "3,5", cadres are limited to those linked through
            // tb_cadre_node to units 3 and 5; otherwise sSQL stays "" and all rows are copied.
            if (smethod == "PART")
            {
                csdwid = IniReadvalue("PDAOUT", "DWID");
                if (csdwid != "")
                {
                    sSQL = " where cadreid in (select zwcadreid from tb_cadre_node where dwid in (" + csdwid + "))";
                }
            }
            CopyDb("tb_cadre", "tb_cadre", sSQL, "CadreID");
            //干部一直提交错误，记录一下
            lastXm = "";

            // Resets the bar between tables, since each CopyDb counts from zero again.
            backgroundWorker1.ReportProgress(0);
            //如果是局部，用上面的sql，全部就不需要了
            if (csdwid != "")
            {
                sSQL = " where id in (" + csdwid + ")";
            }
            CopyDb("tb_department", "tb_department", sSQL, "ID");
            backgroundWorker1.ReportProgress(0);
            if (csdwid != "")
            {
                // This dwid filter is also passed to tb_cadre_zw, CopyPhoto, tb_family and tb_kc.
                sSQL = " where dwid in (" + csdwid + ")";
            }
            CopyDb("tb_cadre_node", "tb_cadre_node", sSQL, "CnID");
            backgroundWorker1.ReportProgress(0);
            CopyDb("tb_cadre_zw", "tb_cadre_zw", sSQL, "ZwID");

            //照片表
            string sContent = IniReadvalue("PDAOUT", "CONTENT");
            // CONTENT is a bit mask, e.g. 6 copies photos and family but not tb_kc; an empty or
            // non-numeric value makes int.Parse throw and fails the worker.
            int nContent = int.Parse(sContent);

            //2张照片
            if ((nContent & 2) == 2) CopyPhoto(sSQL);
            //4社会关系表
            if ((nContent & 4) == 4) CopyDb("tb_family", "tb_family", sSQL, "familyid");
            //8考察材料表
            if ((nContent & 8) == 8) CopyDb("tb_kc", "tb_kc", sSQL, "id");
            //更新密码

            SqlCeCommand sqlcmd = null;
            // The passwd and delTime settings are updated only when their ini keys are non-empty.
            string sValue = IniReadvalue("PDAOUT", "PWD");
            if (sValue != "")
            {
                sqlcmd = conn.CreateCommand();
                sqlcmd.CommandText = "update tb_conf set itemValue=@itemValue where itemName='passwd'";
                sqlcmd.Parameters.AddWithValue("@itemValue", sValue);
                sqlcmd.ExecuteNonQuery();
                sqlcmd.Dispose();
            }
            sValue = IniReadvalue("PDAOUT", "DelTimes");
            if (sValue != "")
            {
                sqlcmd = conn.CreateCommand();
                sqlcmd.CommandText = "update tb_conf set itemValue=@itemValue where itemName='delTime'";
                sqlcmd.Parameters.AddWithValue("@itemValue", sValue);
                sqlcmd.ExecuteNonQuery();
                sqlcmd.Dispose();
            }

            //从主机的2100种类型干部导入
            sqlcmd = conn.CreateCommand();
            // Replaces all 干部类型 rows with the lines of tb_general.resCType from the first source
            // row only, split on '\r', each stored with its zero-based index; e.g. "A\rB" gives
            // A=0 and B=1.
            sqlcmd.CommandText = "delete from tb_conf where GID='干部类型'";
            sqlcmd.ExecuteNonQuery();
            sqlcmd.Dispose();
            string sql = "select resCType from tb_general";
            OleDbCommand odbcmd = new OleDbCommand(sql, sconn);
            OleDbDataReader sqldr = odbcmd.ExecuteReader();
            sqldr.Read();
            char[] delimiter = { '\r' };
            string[] ct = sqldr["resCtype"].ToString().Split(delimiter);
            sqlcmd = conn.CreateCommand();
            for (int i = 0; i < ct.GetLength(0); i++)
            {
                sqlcmd.CommandText = "insert tb_conf (GID,itemName,itemValue) values('干部类型',@itemName,@itemValue)";
                sqlcmd.Parameters.Clear();
                sqlcmd.Parameters.AddWithValue("@itemName", ct[i]);
                sqlcmd.Parameters.AddWithValue("@itemValue", i.ToString());
                sqlcmd.ExecuteNonQuery();
            }
            sqlcmd.Dispose();
            // Connections are closed here only on success; RunWorkerCompleted closes them after an
            // error.
            conn.Close();
            sconn.Close();
        }

        /// <summary>
        /// Set by CopyDb on the worker thread and read by RunWorkerCompleted after the worker has
        /// finished.
        /// </summary>
        string lastXm;
        /// <summary>
        /// Raised once the worker finishes or throws.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // The worker closes both connections only when it succeeds.
                conn.Close();
                sconn.Close();
                // lastXm is null until the first cadre row and emptied after tb_cadre, so only a
                // failed cadre row names a person.
                if (!string.IsNullOrEmpty(lastXm))
                    MessageBox.Show("生成失败!" + e.Error.Message + " 错误对象：" + lastXm);
                else
                    MessageBox.Show("生成失败!" + e.Error.Message);
            }
            else
                MessageBox.Show("数据生成完成!");
            // Closing the only form ends Application.Run in Main, so the program exits after the
            // message.
            Close();
        }
    }
}
