/*
 * Runs Form1 end to end against real SQLite files and, in one test, a MariaDB server, then checks
 * the boxes it shows and the rows it leaves in the target database. Each test instance builds a
 * fresh temp folder with both database files from SQL scripts, and Dispose deletes it. Run writes
 * PDA.ini, starts the form's message loop and relies on a timer to close every box and finally the
 * form, so a test never blocks on user input. Query flattens result rows to one string so that
 * whole tables can be compared in a single Assert.Equal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using Xunit;

namespace DbToPPC.Tests
{
    /// <summary>
    /// Runs Form1 as the program does: PDA.ini beside the exe (under the test runner, the runner's
    /// folder), Application.Run, and the boxes it shows, read and closed by a timer. Each test has
    /// its own PDA database from src/PDA.sql and Access file from stubs/gtcadre.sql.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        const string Done = "数据生成完成!";
        /// <summary>
        /// Caption of the main window followed by " stays", the entry Run adds when no box came
        /// within a second after the last one.
        /// </summary>
        const string Stays = "PDA数据库生成 stays";
        static readonly string here = Path.GetDirectoryName(typeof(Form1Tests).Assembly.Location);
        /// <summary>
        /// A random name per instance, so tests never share database files; only PDA.ini is shared.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string target, source;
        readonly List<int> progress = new List<int>();

        public Form1Tests()
        {
            Directory.CreateDirectory(dir);
            target = Path.Combine(dir, "PDA.sdf");
            source = Path.Combine(dir, "gtcadre.mdb");
            // Opening a SQLite connection without FailIfMissing creates the file, so the scripts
            // build both databases from nothing.
            Exec(target, File.ReadAllText(Path.Combine(here, "PDA.sql")));
            Exec(source, File.ReadAllText(Path.Combine(here, "gtcadre.sql")));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static void Exec(string file, string sql)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + file))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        // Rows are joined by ";", their values by ",".
        static string Query(string file, string sql)
        {
            List<string> rows = new List<string>();
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + file))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                SqliteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                    rows.Add(string.Join(",", Enumerable.Range(0, dr.FieldCount).Select(i => dr[i].ToString())));
            }
            return string.Join(";", rows);
        }

        static void WriteIni(params string[] lines)
        {
            // Application.StartupPath is the test runner's folder, so every test overwrites the
            // same file and all of them must run one at a time.
            File.WriteAllText(Path.Combine(Application.StartupPath, "PDA.ini"), "[PDAOUT]\r\n" + string.Join("\r\n", lines) + "\r\n");
        }

        /// <summary>
        /// Runs the program with the given keys before the sample ones, and gives the boxes it
        /// showed, then Stays when the window was still open a second after the last one.
        /// </summary>
        List<string> Run(params string[] keys)
        {
            // Tests count on a key passed here overriding the sample key of the same name, as with
            // DBPATH in MissingTargetShowsErrorAndWindowStays.
            WriteIni(keys.Concat(new[] { "DBPATH=" + target, "SDBTYPE=2", "SDBPATH=" + source, "CONTENT=14" }).ToArray());
            List<string> boxes = new List<string>();
            Form1 form = new Form1();
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            ProgressBar bar = (ProgressBar)typeof(Form1).GetField("progressBar1", flags).GetValue(form);
            BackgroundWorker worker = (BackgroundWorker)typeof(Form1).GetField("backgroundWorker1", flags).GetValue(form);
            // Reads bar.Value at each report, so it sees the value only after handlers subscribed
            // earlier have set it.
            worker.ProgressChanged += delegate { progress.Add(bar.Value); };
            // Deadline for the first box; each closed box moves it to one second later.
            DateTime end = DateTime.Now.AddSeconds(60);
            // A Windows Forms timer ticks on the UI thread, so it may close forms that
            // Application.Run owns.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
                {
                    // Each open box must have a private msgbox_text field, or GetValue throws on
                    // null.
                    string text = (string)box.GetType().GetField("msgbox_text", flags).GetValue(box);
                    // An empty caption gives the text alone; a caption "错误" gives "错误: " plus the
                    // text.
                    boxes.Add(box.Text == "" ? text : box.Text + ": " + text);
                    box.Close();
                    end = DateTime.Now.AddSeconds(1);
                }
                if (DateTime.Now > end)
                {
                    boxes.Add(form.Text + " stays");
                    // Closing the main form ends Application.Run, which returns control to the
                    // test.
                    form.Close();
                }
            };
            timer.Start();
            Application.Run(form);
            timer.Dispose();
            return boxes;
        }

        [Fact]
        public void IniValuesReachForm1AndIniWritevalueWritesThem()
        {
            WriteIni("DBPATH=a.sdf", "CONTENT=2");
            Form1 form = new Form1();
            Assert.Equal("a.sdf", form.IniReadvalue("PDAOUT", "DBPATH"));
            form.IniWritevalue("PDAOUT", "CONTENT", "6");
            form.IniWritevalue("PDAOUT", "PWD", "123");
            Assert.Equal("6", form.IniReadvalue("PDAOUT", "CONTENT"));
            Assert.Equal("123", form.IniReadvalue("PDAOUT", "PWD"));
            // A key absent from the file reads as an empty string.
            Assert.Equal("", form.IniReadvalue("PDAOUT", "DWID"));
        }

        [Fact]
        public void MissingTargetShowsErrorAndWindowStays()
        {
            string missing = Path.Combine(dir, "none.sdf");
            Assert.Equal(new[] { "错误: 目标数据库打开失败！", Stays }, Run("DBPATH=" + missing));
            // The target is opened with FailIfMissing, so a missing path must not leave a new file
            // behind.
            Assert.False(File.Exists(missing));
        }

        [Fact]
        public void SourceThatDoesNotOpenShowsError()
        {
            string[] failed = { "错误: 源数据库打开失败！", Stays };
            Assert.Equal(failed, Run("SDBPATH=" + Path.Combine(dir, "none.mdb")));
            Assert.Equal(failed, Run("SDBTYPE=1", "SDBSERVER=localhost", "SDBUSER=gt", "SDBPWD=wrong"));
            // A failed source leaves tb_cadre in the target with no rows.
            Assert.Equal("", Query(target, "select * from tb_cadre"));
        }

        [Fact]
        public void SqlServerSourceCopiesFromMariaDb()
        {
            // SDBPATH names a file that does not exist, showing that the server source ignores it.
            Assert.Equal(new[] { Done }, Run("SDBTYPE=1", "SDBSERVER=localhost", "SDBUSER=gt", "SDBPWD=gtpwd", "SDBPATH=none.mdb"));
            Assert.Equal("1,张三,1,0201,21;2,李四,2,0202,11;3,王五,0,,21", Query(target, "select CadreID,xm,classid,zjdm,xldm from tb_cadre order by CadreID"));
            Assert.Equal("1,FFD8FF00;2,0102;3,", Query(target, "select cadreid,hex(photo) from tb_photo order by cadreid"));
        }

        [Fact]
        public void CadresTakeClassidFromCtypeAndCodesFromZjAndXl()
        {
            Assert.Equal(new[] { Done }, Run());
            // The second run proves that running again over existing rows still succeeds.
            Assert.Equal(new[] { Done }, Run());
            Assert.Equal("1,张三,1,1,0201,21,;2,李四,2,2,0202,11,;3,王五,0,0,,21,",
                Query(target, "select CadreID,xm,classid,ctype,zjdm,xldm,GbDesc from tb_cadre order by CadreID"));
        }

        [Fact]
        public void DepartmentsNodesAndPositionsAreReplaced()
        {
            // Row 9 is gone after the run, so these tables are emptied, not merged.
            Exec(target, "insert into tb_department values (9); insert into tb_cadre_node values (9, 9, 9); insert into tb_cadre_zw values (9, 9)");
            Assert.Equal(new[] { Done }, Run());
            Assert.Equal("1;2;3", Query(target, "select ID from tb_department order by ID"));
            Assert.Equal("1,1,1;2,2,3;3,3,2", Query(target, "select CnID,zwcadreid,dwid from tb_cadre_node order by CnID"));
            Assert.Equal("1,1;2,2;3,3", Query(target, "select ZwID,dwid from tb_cadre_zw order by ZwID"));
        }

        [Fact]
        public void PartCopiesOnlyTheListedDepartments()
        {
            // Only departments 1 and 3 are listed; the asserts expect their cadres 1 and 2 and
            // each related table cut to match.
            Assert.Equal(new[] { Done }, Run("Method=PART", "DWID=1,3"));
            Assert.Equal("1;2", Query(target, "select CadreID from tb_cadre order by CadreID"));
            Assert.Equal("1;3", Query(target, "select ID from tb_department order by ID"));
            Assert.Equal("1;2", Query(target, "select CnID from tb_cadre_node order by CnID"));
            Assert.Equal("1;3", Query(target, "select ZwID from tb_cadre_zw order by ZwID"));
            Assert.Equal("1;2", Query(target, "select cadreid from tb_photo order by cadreid"));
            Assert.Equal("1;3", Query(target, "select familyid from tb_family order by familyid"));
            Assert.Equal("1", Query(target, "select id from tb_kc order by id"));
        }

        [Fact]
        public void ContentBitsChooseTheOptionalTables()
        {
            // An empty CONTENT makes the run fail, yet the asserts show tb_cadre_zw filled and no
            // photos.
            List<string> boxes = Run("CONTENT=");
            Assert.StartsWith("生成失败!", Assert.Single(boxes));
            Assert.DoesNotContain("错误对象", boxes[0]);
            Assert.Equal("1;2;3", Query(target, "select ZwID from tb_cadre_zw order by ZwID"));
            Assert.Equal("", Query(target, "select * from tb_photo"));

            Exec(target, "insert into tb_kc values (9, 9)");
            // With 6, photos and family are copied while tb_kc keeps its row 9; with 8 in the next
            // run, tb_kc is replaced.
            Assert.Equal(new[] { Done }, Run("CONTENT=6"));
            Assert.Equal("1,FFD8FF00;2,0102;3,", Query(target, "select cadreid,hex(photo) from tb_photo order by cadreid"));
            Assert.Equal("1;2;3", Query(target, "select familyid from tb_family order by familyid"));
            Assert.Equal("9", Query(target, "select id from tb_kc"));
            Assert.Equal(new[] { Done }, Run("CONTENT=8"));
            Assert.Equal("1;2", Query(target, "select id from tb_kc order by id"));
        }

        [Fact]
        public void PwdAndDelTimesUpdateConfOnlyWhenSet()
        {
            Assert.Equal(new[] { Done }, Run("PWD=123456"));
            // delTime keeps its scripted 3 when only PWD is given, and passwd keeps 123456 when
            // only DelTimes is given next.
            Assert.Equal("passwd,123456;delTime,3", Query(target, "select itemName,itemValue from tb_conf where GID='系统' order by rowid"));
            Assert.Equal(new[] { Done }, Run("DelTimes=7"));
            Assert.Equal("passwd,123456;delTime,7", Query(target, "select itemName,itemValue from tb_conf where GID='系统' order by rowid"));
        }

        [Fact]
        public void CadreCategoriesReplaceTheirConfRows()
        {
            Exec(target, "insert into tb_conf values ('干部类型', '旧', '0')");
            // The categories are split at carriage return, A and B getting values 0 and 1, and the
            // old row is removed.
            Exec(source, "update tb_general set resCType = 'A' || char(13) || 'B'");
            Assert.Equal(new[] { Done }, Run());
            Assert.Equal("A,0;B,1", Query(target, "select itemName,itemValue from tb_conf where GID='干部类型' order by rowid"));
        }

        [Fact]
        public void ProgressBarFollowsEachTable()
        {
            Assert.Equal(new[] { Done }, Run("CONTENT=0"));
            // CONTENT=0 gives four groups of 0, 33, 66, 100, one group per table the progress
            // follows.
            Assert.Equal(new[] { 0, 33, 66, 100, 0, 33, 66, 100, 0, 33, 66, 100, 0, 33, 66, 100 }, progress);
        }

        [Fact]
        public void FailureBoxNamesTheCadreOnlyWhenACadreRowFailed()
        {
            // A second source row with CadreID 1 makes the cadre copy fail, and the box is
            // expected to name that row's xm.
            Exec(source, "insert into tb_cadre (CadreID, xm) values (1, '重复')");
            List<string> boxes = Run();
            Assert.StartsWith("生成失败!", Assert.Single(boxes));
            Assert.EndsWith(" 错误对象：重复", boxes[0]);

            // Without tb_cadre in the target the run fails before any single cadre row, so no name
            // is shown.
            Exec(target, "drop table tb_cadre");
            boxes = Run();
            Assert.StartsWith("生成失败!", Assert.Single(boxes));
            Assert.DoesNotContain("错误对象", boxes[0]);
        }
    }
}
