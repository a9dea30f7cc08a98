/*
 * Parses a command line of command name, database file, password and extra arguments, runs the
 * matching SQLiteDBHelper call and turns its result into an exit code. Main checks the command
 * name and exact argument count, then the password for every command but create, then dispatches
 * in a switch. Success prints OK or the requested rows on standard output and returns 0. Any
 * failure or thrown exception prints a message on standard error and returns 1 through Fail.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Collections.Generic;

namespace BelvoNia
{
    static class Program
    {
        const string USAGE = "usage: BelvoNia.exe create|check|passwd|tabs|list|addtab|add|clear|sql FILE PASSWORD [ARGS]";
        // コマンドと、それぞれが取る引数の数
        static readonly string[] COMMANDS = { "create", "check", "tabs", "clear", "passwd", "list", "sql", "addtab", "add" };
        /// <summary>
        /// Paired with COMMANDS by index, counting the command name, file and password as well:
        /// passwd needs 4 (the new password is fourth), and add needs 12 (id, tab name and the
        /// seven entry fields).
        /// </summary>
        static readonly int[] ARGCOUNTS = { 3, 3, 3, 3, 4, 4, 4, 5, 12 };

        [STAThread]
        public static int Main(string[] args)
        {
            // Unknown names and an empty command line both give -1 and reach the usage message; a
            // known name with the wrong count, such as list FILE PW with 3 arguments instead of 4,
            // is refused the same way before the file is touched.
            int c = args.Length > 0 ? Array.IndexOf(COMMANDS, args[0]) : -1;
            if (c < 0 || args.Length != ARGCOUNTS[c])
            {
                Console.Error.WriteLine(USAGE);
                return 1;
            }
            SQLiteDBHelper db = new SQLiteDBHelper();
            string file = args[1];
            string password = args[2];
            try
            {
                // Create is the only command that skips this check, so a wrong password stops
                // every other command before it reads or changes anything.
                if (args[0] != "create" && !db.checkPassword(file, password))
                {
                    return Fail("wrong password, or not a database of this program: " + file);
                }
                switch (args[0])
                {
                    case "create":
                        return Done(db.CreateTable(file, password), "cannot create " + file + " (it may exist already)");
                    case "check":
                        return Done(true, null);
                    case "passwd":
                        if (!db.openDB(file, password))
                        {
                            return Fail("cannot open " + file);
                        }
                        // changePass works on the connection opened just above, and the reported
                        // result is whether closing it succeeded.
                        db.changePass(args[3]);
                        return Done(db.closeDB(), "cannot close " + file);
                    case "tabs":
                        List<string> tabs = db.getTabData(file, password);
                        if (tabs == null)
                        {
                            return Fail("cannot read the tabs");
                        }
                        foreach (string tab in tabs)
                        {
                            Console.WriteLine(tab);
                        }
                        return 0;
                    case "list":
                        List<string[]> entries = db.getMainTable(file, password, args[3]);
                        if (entries == null)
                        {
                            return Fail("cannot read the entries of tab " + args[3]);
                        }
                        foreach (string[] entry in entries)
                        {
                            Console.WriteLine(string.Join("\t", entry));
                        }
                        return 0;
                    case "addtab":
                        // int.Parse throws on a non-numeric tab number; the catch below turns that
                        // into a message and exit code 1.
                        return Done(db.InsertDataTab(file, password, int.Parse(args[3]), args[4]), "cannot add tab " + args[3]);
                    case "add":
                        // 一覧の行と同じ並び: 名前, ID, パスワード, パスワード2, 説明, Webアドレス, 日付
                        ListViewItem lvi = new ListViewItem(new string[] { args[5], args[6], args[7], args[8], args[9], args[10], args[11] });
                        // Both password columns carry their value in the sub-item Tag as well as
                        // in its text.
                        lvi.SubItems[2].Tag = args[7];
                        lvi.SubItems[3].Tag = args[8];
                        return Done(db.InsertDataMainTable(file, password, int.Parse(args[3]), args[4], lvi), "cannot add entry " + args[3]);
                    case "clear":
                        return Done(db.DeleteAllData(file, password), "cannot delete the data");
                    default: // sql
                        if (!db.openDB(file, password))
                        {
                            return Fail("cannot open " + file);
                        }
                        // Runs the given SQL without parameters; the rows are already held in the
                        // DataTable, so the connection is closed before each row is printed as
                        // tab-separated values.
                        DataTable dt = db.ExecuteDataTable(args[3], null);
                        db.closeDB();
                        foreach (DataRow row in dt.Rows)
                        {
                            Console.WriteLine(string.Join("\t", row.ItemArray));
                        }
                        return 0;
                }
            }
            catch (Exception e)
            {
                return Fail(e.Message);
            }
        }

        /// <summary>
        /// Maps a helper's boolean result to the exit code: true prints OK and returns 0, false
        /// reports why through Fail.
        /// </summary>
        static int Done(bool ok, string why)
        {
            if (!ok)
            {
                return Fail(why);
            }
            Console.WriteLine("OK");
            return 0;
        }

        static int Fail(string why)
        {
            Console.Error.WriteLine(why);
            return 1;
        }
    }
}
