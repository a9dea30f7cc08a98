/*
 * Drives Program.Main in-process with the arguments a user would type, checking exit codes,
 * captured output and the database file left behind. Each test instance works in its own new
 * temporary directory, which Dispose deletes with its contents, so tests share no database.
 * Created is the usual first step, making a database with password pw and asserting success. The
 * last two tests call SQLiteDBHelper directly instead of going through Main.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BelvoNia
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps every test instance apart, and xUnit builds a new instance for each test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "belvonia-" + Guid.NewGuid().ToString("N"));
        readonly string db;

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
            db = Path.Combine(dir, SQLiteDBHelper.DEF_DBNAME);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // Runs the program as a user would; returns the exit code, with stdout and stderr in output.
        static int Run(out string output, params string[] args)
        {
            // Both streams go to one writer, so output holds standard output and errors
            // interleaved, and the finally block restores the console even if Main throws.
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            StringWriter w = new StringWriter();
            Console.SetOut(w);
            Console.SetError(w);
            int code;
            try
            {
                code = Program.Main(args);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
            // Carriage returns are dropped so expected text can use \n alone on any platform.
            output = w.ToString().Replace("\r", "");
            return code;
        }

        string Created()
        {
            string output;
            Assert.Equal(0, Run(out output, "create", db, "pw"));
            return output;
        }

        [Fact]
        public void CreateMakesAnEncryptedDatabaseAndLeavesAnExistingFileAlone()
        {
            Assert.Equal("OK\n", Created());
            byte[] bytes = File.ReadAllBytes(db);
            // A plain SQLite file starts with this header, so an encrypted one must not.
            Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(bytes, 0, 15));

            string output;
            Assert.Equal(1, Run(out output, "create", db, "other"));
            // A refused create leaves the existing file unchanged byte for byte.
            Assert.Equal(bytes, File.ReadAllBytes(db));
            Assert.Equal(0, Run(out output, "check", db, "pw"));
        }

        [Fact]
        public void CheckRefusesAWrongPasswordAndSoDoReadingCommands()
        {
            Created();
            string output;
            Assert.Equal(0, Run(out output, "check", db, "pw"));
            Assert.Equal("OK\n", output);
            Assert.Equal(1, Run(out output, "check", db, "wrong"));
            Assert.Equal(1, Run(out output, "tabs", db, "wrong"));
            // Main refuses the wrong password before tabs reads anything, with its wrong-password
            // message.
            Assert.Contains("wrong password", output);
        }

        [Fact]
        public void PasswdChangesThePassword()
        {
            Created();
            string output;
            Assert.Equal(0, Run(out output, "passwd", db, "pw", "new"));
            Assert.Equal(1, Run(out output, "check", db, "pw"));
            Assert.Equal(0, Run(out output, "check", db, "new"));
        }

        [Fact]
        public void AddtabAddsTabsThatTabsLists()
        {
            Created();
            string output;
            Assert.Equal(0, Run(out output, "addtab", db, "pw", "1", "Web"));
            Assert.Equal(0, Run(out output, "addtab", db, "pw", "2", "Bank"));
            // Tab number 1 is already taken, so adding it again fails.
            Assert.Equal(1, Run(out output, "addtab", db, "pw", "1", "Again"));
            Assert.Equal(0, Run(out output, "tabs", db, "pw"));
            // Tabs are expected one per line, in the order they were added.
            Assert.Equal("Web\nBank\n", output);
        }

        [Fact]
        public void AddStoresEntriesThatListReadsBack()
        {
            Created();
            string output;
            Assert.Equal(0, Run(out output, "add", db, "pw", "1", "Web", "Mail", "me", "p1", "p2", "my mail", "http://x", "2026/12/14"));
            Assert.Equal(0, Run(out output, "add", db, "pw", "2", "Bank", "Bank", "you", "q1", "q2", "bank", "http://y", "2025/01/02"));
            // A repeated id and a date in another form are refused.
            Assert.Equal(1, Run(out output, "add", db, "pw", "1", "Web", "Other", "x", "x", "x", "x", "x", "2026/12/14"));
            // The valid entry format is passed in the first two calls: tab number, tab name, then
            // name, ID, password, password 2, description, web address and a date as
            // year/month/day.
            Assert.Equal(1, Run(out output, "add", db, "pw", "3", "Web", "Other", "x", "x", "x", "x", "x", "14.12.2026"));
            Assert.Equal(0, Run(out output, "list", db, "pw", "Web"));
            // Only the entry in tab Web is listed, its seven fields joined by tabs in the order
            // given to add.
            Assert.Equal("Mail\tme\tp1\tp2\tmy mail\thttp://x\t2026/12/14\n", output);
        }

        [Fact]
        public void ClearDeletesAllTabsAndEntries()
        {
            Created();
            string output;
            Run(out output, "addtab", db, "pw", "1", "Web");
            Run(out output, "add", db, "pw", "1", "Web", "Mail", "me", "p1", "p2", "d", "w", "2026/12/14");
            Assert.Equal(0, Run(out output, "clear", db, "pw"));
            Assert.Equal(0, Run(out output, "tabs", db, "pw"));
            Assert.Equal("", output);
            // Errors would also land in output, so empty output means list found no entries rather
            // than failing.
            Run(out output, "list", db, "pw", "Web");
            Assert.Equal("", output);
        }

        [Fact]
        public void SqlRunsOwnSql()
        {
            Created();
            string output;
            Run(out output, "addtab", db, "pw", "7", "Web");
            // Tab number 7 given to addtab is read back, the two columns joined by a tab.
            Assert.Equal(0, Run(out output, "sql", db, "pw", "select TabNo, TabName from tabData"));
            Assert.Equal("7\tWeb\n", output);
        }

        [Fact]
        public void AMissingOrUnknownCommandPrintsTheUsage()
        {
            string output;
            Assert.Equal(1, Run(out output));
            Assert.Equal(1, Run(out output, "drop", db, "pw"));
            Assert.StartsWith("usage:", output);
            // The usage check comes before any database call, so no file is created.
            Assert.False(File.Exists(db));
        }

        [Fact]
        public void HelperRunsOwnSqlOnAnOpenEncryptedDatabase()
        {
            Created();
            SQLiteDBHelper helper = new SQLiteDBHelper();
            Assert.True(helper.openDB(db, "pw"));
            Assert.Equal(1, helper.ExecuteNonQuery("INSERT INTO tabData(TabName) values(@TabName)",
                new SQLiteParameter[] { new SQLiteParameter("@TabName", "Web") }));
            // count(*) comes back as a 64-bit integer, hence 1L.
            Assert.Equal(1L, helper.ExecuteScalar("select count(*) from tabData", null));
            // With no matching row, ExecuteScalar is expected to return null.
            Assert.Null(helper.ExecuteScalar("select TabName from tabData where TabNo=2", null));
            using (SQLiteDataReader rd = helper.ExecuteReader("select TabName from tabData", null))
            {
                Assert.True(rd.Read());
                Assert.Equal("Web", rd.GetString(0));
            }
            helper.closeDB();
        }

        [Fact]
        public void GetSchemaListsTheTablesOfADatabaseWithoutPassword()
        {
            SQLiteDBHelper helper = new SQLiteDBHelper();
            // No database exists in the fresh directory yet and no password is given; the test
            // expects the open to succeed and then makes a table of its own.
            Assert.True(helper.openDB(db, null));
            helper.ExecuteNonQuery("CREATE TABLE plain(a text)", null);
            // Disposing the reader closes the connection, as GetSchema needs.
            helper.ExecuteReader("select * from plain", null).Dispose();
            DataTable tables = helper.GetSchema();
            helper.closeDB();
            Assert.Contains(tables.Rows.Cast<DataRow>(), r => (string)r["TABLE_NAME"] == "plain");
        }
    }
}
