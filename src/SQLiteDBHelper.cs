/*
 * Wraps one SQLite database file, optionally password-protected, for a Windows Forms program that
 * stores entries grouped by tabs. Every instance shares one static connection: openDB creates and
 * opens it, the Execute helpers run statements on it, and closeDB disposes it and clears it. The
 * high-level methods (getTabData, getMainTable, DeleteAllData and the inserts) each open the file
 * with the given password, do their work and close it again, so callers need no open connection of
 * their own. CreateTable builds a new file with a mainTable of entries and a tabData of tab names,
 * and sets its password.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;
using System.IO;

namespace BelvoNia
{
    class SQLiteDBHelper
    {
        /// <summary>
        /// CreateTable falls back to this relative file name when it is given a null name.
        /// </summary>
        public const string DEF_DBNAME = "im.db";
        /// <summary>
        /// Static, so every instance shares it; the Execute helpers, CreateDB, changePass and
        /// GetSchema need openDB to have set it first.
        /// </summary>
        static SQLiteConnection connection = null;

        /// <summary>
        /// Any exception while building or opening the connection returns false instead of
        /// throwing; a null password opens the file without a key.
        /// </summary>
        public bool openDB(string dbPath, string password)
        {
            try
            {
                String connectionString = "Data Source=";
                if (dbPath.StartsWith(@"\\"))
                { // 先頭が \\ だとUNCと認識させる
                    connectionString += @"\"; // 頭にもう一つつける
                }
                // For example the path \\srv\share\im.db becomes "Data Source=\\\srv\share\im.db"
                // with three leading backslashes.
                connection = new SQLiteConnection(connectionString + dbPath);
                if (password != null)
                {
                    // The key is set before Open so that it is in place when the file is opened.
                    connection.SetPassword(password);
                }
                connection.Open();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool closeDB()
        {
            try
            {
                // Clearing the pools also drops pooled connections to the file, not just this one.
                SQLiteConnection.ClearAllPools();
                connection.Close();
                connection.Dispose();
                connection = null;
            }
            catch
            {
                MessageBox.Show("データベースのクローズに失敗しました。", "失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tests the password by opening the file with it and reading tabData. A wrong key or a
        /// failed open (openDB's result is not checked) makes the read throw, which lands in the
        /// catch and gives false.
        /// </summary>
        public bool checkPassword(string dbPath, string password)
        {
            try
            {
                openDB(dbPath, password);
                String sql = "select * from tabData";
                SQLiteDataReader rd = ExecuteReader(sql, null);
                // The reader was opened with CloseConnection; the connection is closed first and
                // closeDB then disposes it.
                connection.Close();
                rd.Dispose();
                rd = null;
                closeDB();
            }
            catch
            {
                closeDB();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creating and dropping a throwaway table writes to the newly opened file and leaves no
        /// extra table behind; it needs an open connection.
        /// </summary>
        public void CreateDB()
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "CREATE TABLE temp(" +
                    "id integer NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE)";
                command.ExecuteNonQuery();
                command.CommandText = "DROP TABLE temp";
                command.ExecuteNonQuery();
                command.Dispose();
            }
        }

        /// <summary>
        /// Needs an open connection; CreateTable uses it to key a file that was opened with no
        /// password.
        /// </summary>
        public void changePass(string password)
        {
            connection.ChangePassword(password);
        }

        /// <summary>
        /// The statement runs inside its own transaction. If it throws, Commit is skipped and
        /// disposing the transaction rolls the statement back, and the exception reaches the
        /// caller. Returns the affected row count.
        /// </summary>
        public int ExecuteNonQuery(string sql, SQLiteParameter[] parameters)
        {
            int rows = 0;
            using (SQLiteTransaction tran = connection.BeginTransaction())
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = sql;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    rows = command.ExecuteNonQuery();

                    tran.Commit();
                }
            }
            return rows;
        }

        /// <summary>
        /// The command is disposed on return but the reader stays usable. With CloseConnection,
        /// disposing the reader closes the shared connection, so the caller must dispose it and
        /// reopen before further queries.
        /// </summary>
        public SQLiteDataReader ExecuteReader(string sql, SQLiteParameter[] parameters)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
        }

        /// <summary>
        /// The whole result is read into memory. Fill opens the connection itself if it is closed
        /// and closes it again afterwards.
        /// </summary>
        public DataTable ExecuteDataTable(string sql, SQLiteParameter[] parameters)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }
                SQLiteDataAdapter da = new SQLiteDataAdapter(command);
                DataTable dt = new DataTable();
                da.Fill(dt);
                da.Dispose();
                return dt;
            }
        }

        /// <summary>
        /// Loads the full result only to take its first cell; a NULL cell comes back as
        /// DBNull.Value, not null.
        /// </summary>
        public object ExecuteScalar(string sql, SQLiteParameter[] parameters)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }
                SQLiteDataAdapter da = new SQLiteDataAdapter(command);
                DataTable dt = new DataTable();
                da.Fill(dt);
                // The value of the first column of the first row, or null when no row comes back.
                return dt.Rows.Count > 0 ? dt.Rows[0][0] : null;
            }
        }

        /// <summary>
        /// Opens and closes the connection itself, so it must exist and be closed when called;
        /// opening an already open connection throws.
        /// </summary>
        public DataTable GetSchema()
        {
            connection.Open();
            DataTable dt = connection.GetSchema("TABLES");
            connection.Close();
            return dt;
        }

        /// <summary>
        /// Creates a new database file rather than a single table: it opens the file with no key,
        /// initialises it, sets the password and then creates both tables. An existing file or a
        /// failed open returns false, while exceptions from the later steps reach the caller.
        /// </summary>
        public bool CreateTable(string dbname, string password)
        {
            string dbpath = DEF_DBNAME;
            if (dbname != null)
            {
                dbpath = dbname;
            }
            if (File.Exists(dbpath))
            {
                return false; // すでにデータベースファイルが存在する時はせず
            }
            if (!openDB(dbpath, null))
            {
                return false;
            }
            CreateDB();
            changePass(password);
            // メイン表作成
            string command = "CREATE TABLE mainTable(id integer NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,TabName text,Name text,IDname text,"
                + " pass text,pass2 text,discription text,webaddress text,addDate datetime)";
            // Without an explicit id, AUTOINCREMENT numbers rows; the insert methods supply their
            // own ids instead.
            ExecuteNonQuery(command, null);

            // タブ表も作成
            command = "CREATE TABLE tabData(TabNo integer NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,TabName text)";
            ExecuteNonQuery(command, null);

            closeDB();
            return true;    // ここにきたら全部ＯＫ
        }


        /// <summary>
        /// Returns the TabName column (index 1) of every tabData row in the order the query returns
        /// them. It returns null if the open fails or any read throws, for example on a NULL
        /// TabName.
        /// </summary>
        public List<string> getTabData(string dbfilename, string password)
        {

            // タブ表を読み込む
            if (!openDB(dbfilename, password))
            {
                return null;
            }
            String tabListSql = "select * from tabData";

            List<string> tabList = new List<string>();
            using (SQLiteCommand sqlCommand = new SQLiteCommand(tabListSql, connection))
            using (SQLiteDataReader rdr = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection))
            {
                try
                {
                    while (rdr.Read())
                    {
                        tabList.Add(rdr.GetString(1));
                    }
                }
                catch
                {
                    // A read failure returns null, after the connection is closed below.
                    tabList = null;
                }
            }
            closeDB();
            return tabList;
        }

        /// <summary>
        /// Reads every mainTable row whose TabName matches exactly. A NULL in any read column makes
        /// GetString or GetDateTime throw, which turns the whole result into null, not a partial
        /// list.
        /// </summary>
        public List<string[]> getMainTable(string dbfilename, string password, string tabname)
        {

            // main表から該当データを読み込む
            if (!openDB(dbfilename, password))
            {
                return null;
            }

            String maintableListSql = "select * from mainTable where TabName=@TabName";

            List<string[]> maintableList = new List<string[]>();
            using (SQLiteCommand sqlCommand = new SQLiteCommand(maintableListSql, connection))
            {
                sqlCommand.Parameters.Add(new SQLiteParameter("@TabName", tabname));
                using (SQLiteDataReader rdr = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection))
                {
                    try
                    {
                        while (rdr.Read())
                        {
                            // Columns 2 to 8 are mapped to slots 0 to 6, skipping id and TabName;
                            // the slot order matches the list item sub-items that
                            // InsertDataMainTable reads, although the insert takes pass and pass2
                            // from the Tag, not the Text.
                            string[] row = new string[7];
                            row[0] = rdr.GetString(2);
                            row[1] = rdr.GetString(3);
                            row[2] = rdr.GetString(4);
                            row[3] = rdr.GetString(5);
                            row[4] = rdr.GetString(6);
                            row[5] = rdr.GetString(7);
                            // The date is turned into yyyy/MM/dd text, the same format that
                            // InsertDataMainTable parses back.
                            row[6] = rdr.GetDateTime(8).ToString("yyyy/MM/dd");
                            maintableList.Add(row);
                        }
                    }
                    catch
                    {
                        maintableList = null;
                    }
                }
            }
            closeDB();
            return maintableList;
        }

        /// <summary>
        /// Both deletes share one transaction, so a failure in either leaves both tables untouched.
        /// The finally block closes the file even when the catch returns false.
        /// </summary>
        public Boolean DeleteAllData(string dbfilename, string password)
        {
            if (!openDB(dbfilename, password))
            {
                return false;
            }
            try
            {
                using (SQLiteTransaction tran = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        String delCommand = "DELETE FROM mainTable";
                        command.CommandText = delCommand;
                        command.ExecuteNonQuery();
                        delCommand = "DELETE FROM tabData";
                        command.CommandText = delCommand;
                        command.ExecuteNonQuery();
                        tran.Commit();
                    }
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                closeDB();
            }
            return true;
        }

        public bool InsertDataTab(string dbfilename, string password, int tabNo, string tabname)
        {
            // TabNo is the caller's value, so a duplicate number breaks the primary key, the row
            // is not added and false is returned.
            string sqlCommand = "INSERT INTO tabData(TabNo,TabName) values(@TabNo,@TabName)";
            SQLiteParameter[] parameters= {
                                      new SQLiteParameter("@TabNo",tabNo),
                                      new SQLiteParameter("@TabName",tabname)
                                  };

            // The parameters are built before the open, so a failed open returns false without
            // calling closeDB.
            if (!openDB(dbfilename, password))
            {
                return false;
            }
            try
            {
                using (SQLiteTransaction tran = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        command.CommandText = sqlCommand;
                        if (parameters != null)
                        {
                            command.Parameters.AddRange(parameters);
                        }
                        command.ExecuteNonQuery();

                        tran.Commit();
                    }
                }
            }
            catch 
            {
                return false;
            }
            finally
            {
                closeDB();
            }
            return true;
        }

        /// <summary>
        /// The item must have at least seven sub-items, with sub-items 2 and 3 holding string (or
        /// null) Tags and sub-item 6 text in yyyy/MM/dd form. Otherwise the exception is raised
        /// while the parameters are built, before the file is opened, and it reaches the caller
        /// instead of returning false.
        /// </summary>
        public bool InsertDataMainTable(string dbfilename, string password, int itemNo, string tabName, ListViewItem lvi)
        {
            string sqlCommand = "INSERT INTO mainTable(id,TabName,Name,IDName,pass,pass2,discription,webaddress,addDate)"
                                    + " values(@id,@TabName,@Name,@IDname,@pass,@pass2,@discription,@webaddress,@addDate)";
            // The id comes from itemNo, so a duplicate id fails the insert and false is returned.
            SQLiteParameter[] parameters= {
                                              new SQLiteParameter("@id",itemNo),
                new SQLiteParameter("@TabName",tabName),
                                              new SQLiteParameter("@Name",lvi.SubItems[0].Text),
                                              new SQLiteParameter("@IDname",lvi.SubItems[1].Text),
                                              new SQLiteParameter("@pass",((string)lvi.SubItems[2].Tag)),
                                              new SQLiteParameter("@pass2",((string)lvi.SubItems[3].Tag)),
                                              new SQLiteParameter("@discription",lvi.SubItems[4].Text),
                                              new SQLiteParameter("@webaddress",lvi.SubItems[5].Text),
                                              new SQLiteParameter("@addDate",DateTime.ParseExact(lvi.SubItems[6].Text,"yyyy/MM/dd",null))
                                          };

            if (!openDB(dbfilename, password))
            {
                return false;
            }
            try
            {
                // The single insert is committed in its own transaction; on failure it rolls back,
                // and the finally block still closes the file.
                using (SQLiteTransaction tran = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        command.CommandText = sqlCommand;
                        if (parameters != null)
                        {
                            command.Parameters.AddRange(parameters);
                        }
                        command.ExecuteNonQuery();

                        tran.Commit();
                    }
                }
            }
            catch 
            {
                return false;
            }
            finally
            {
                closeDB();
            }
            return true;
        }
    }
}
