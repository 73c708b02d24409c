/*
 * Stores torque readings in a SQLite file and decides which file the program works with.
 * createHistDB lays out a new file with an appInfo row, the readings table and a tags table.
 * validDB checks that an existing file belongs to this application and database version.
 * insertHist and getHistory write and read readings. The default-file methods combine a path
 * remembered in the registry, file dialogs and these checks, and each newly chosen file is stored
 * back through setGetDefaultDB so the next start finds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;

using System.Windows.Forms;
using System.IO;
using ClosedXML.Excel;
using WindowsFormsApplication1;
using dalveLix;

namespace EQDB
{
    /// <summary>
    /// All members are static and each opens its own connection from a path, so no connection state
    /// is kept between calls.
    /// </summary>
    class eqdb
    {
        /// <summary>
        /// The table name is joined into SQL text by concatenation in several methods, because
        /// SQLite parameters cannot stand for table names. Changing it changes which table is
        /// created, written, read and checked.
        /// </summary>
        public static string TBLNAME = "torqueV211";

        /// <summary>
        /// Runs one statement that returns no rows on a fresh connection. Any exception, such as a
        /// missing or locked file, is passed to CMM.showMSG and becomes false, so callers chain
        /// steps and return early on false.
        /// </summary>
        public static bool runSql(string path, string sql)
        {
            string cnnStr = string.Format("Data Source={0};Version=3;", path);

            try
            {
                using (SQLiteConnection cnn = new SQLiteConnection(cnnStr))
                {
                    cnn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cnn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                CMM.showMSG(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts a file only if its first appInfo row names this application, that row carries a
        /// dbVer not below APP.dbVer, and the readings table can be queried. Any exception, such as
        /// a missing table or a file that is not SQLite, yields false.
        /// </summary>
        public static bool validDB(string path)
        {
            bool validated = true;

            string sql = "SELECT * FROM appInfo";

            string cnnStr = string.Format("Data Source={0};Version=3;", path);
            try
            {
                using (SQLiteConnection cnn = new SQLiteConnection(cnnStr))
                {
                    cnn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cnn))
                    {
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            // An empty appInfo table skips both checks and leaves validated true.
                            if (rdr.Read())
                            {
                                string appName = Convert.ToString(rdr["appName"]);
                                if (!appName.Equals(APP.appName))
                                {
                                    validated = false;
                                }
                                // SQLite returns INTEGER columns as Int64, so the value is read as
                                // long?. NULL or any other type becomes 0 and fails the version
                                // check. Example: dbVer 99 against APP.dbVer 100 gives false,
                                // while 101 passes.
                                int dbVer = (int)((rdr["dbVer"] as long?) ?? 0);
                                if (dbVer < APP.dbVer)
                                {
                                    validated = false;
                                }
                            }
                        }
                    }

                    // Only running this query matters: a missing readings table throws here and
                    // the catch returns false. The row itself is not examined.
                    sql = "SELECT * FROM " + TBLNAME;
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cnn))
                    {
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                            }
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                CMM.showMSG(ex.Message);
                return false;
            }
            return validated;
        }
        /// <summary>
        /// Builds a new database file in this order: the appInfo table with one row describing this
        /// build, then the readings table, then the tags table. Each step uses its own connection,
        /// and the method returns false at the first step that fails.
        /// </summary>
        public static bool createHistDB(string path)
        {
            // A path that names a directory is refused before any file is made.
            if (System.IO.Directory.Exists(path))
            {
                return false;
            }
            try
            {
                SQLiteConnection.CreateFile(path);
            }
            catch (Exception ex)
            {
                CMM.showMSG(ex.Message);
                return false;
            }

            string cnnStr = string.Format("Data Source={0};Version=3;", path);
            string sql = "CREATE TABLE appInfo (appName  VARCHAR (16) NOT NULL PRIMARY KEY, " +
				"appVer INTEGER, appBuild INTEGER,dbVer INTEGER)";

            if (!runSql(path, sql)) return false;

            // The values go in as parameters. The dbVer stored here is what validDB later compares
            // against APP.dbVer.
            sql = "INSERT INTO appInfo (appName, appVer, appBuild, dbVer) VALUES(@Name, @AppVer, @Build, @DBVer)";
            try
            {
                using (SQLiteConnection cnn = new SQLiteConnection(cnnStr))
                {
                    cnn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cnn))
                    {
                        cmd.CommandType = CommandType.Text;

                        cmd.Parameters.Add(new SQLiteParameter("@Name", APP.appName));
                        cmd.Parameters.Add(new SQLiteParameter("@AppVer", APP.appVer));
                        cmd.Parameters.Add(new SQLiteParameter("@Build", APP.buildNo));
                        cmd.Parameters.Add(new SQLiteParameter("@DBVer", APP.dbVer));

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                CMM.showMSG(ex.Message);
                return false;
            }

            // rid AUTOINCREMENT gives every inserted reading a unique, increasing id, which
            // insertHist returns.
            sql = "CREATE TABLE " + TBLNAME + "( " +
                    "rid INTEGER PRIMARY KEY AUTOINCREMENT,   dtime DATETIME, tag TEXT, unit  INTEGER, "
                  + "torque1 REAL, torque2 REAL, result INT,   uplimit REAL, downlimit REAL, curve BLOB, curve2 BLOB) ";

            if (!runSql(path, sql)) return false;
            
            sql = "CREATE TABLE tags (rid INTEGER PRIMARY KEY AUTOINCREMENT,  tag TEXT, note TEXT, dt0 DATETIME)";
            if (!runSql(path, sql)) return false;

            return true;
        }
        /// <summary>
        /// Writes one reading and returns its new rid, or -1 when any step throws, after the
        /// message is shown. Only five columns are written; torque1, uplimit, downlimit, curve and
        /// curve2 stay NULL.
        /// </summary>
        public static long insertHist(QTORQ wRec, string dbPath)
        {
            long rcd = -1;
            string cnnStr = string.Format("Data Source={0};Version=3;", dbPath);

            // prepare the sql , text= @text in the sql, sql = "...where text=@text"
            List<string> sqlPara = new List<string> { "dtime", "tag", "unit",  
                "torque2",  "result" };

            // Placeholder names are built from the column names by prefixing @, so the two lists
            // stay aligned. Example: columns {dtime, tag} give "INSERT INTO torqueV211(dtime ,tag)
            // VALUES(@dtime ,@tag)".
            List<string> spv = new List<string>();

            foreach (string sp in sqlPara)
            {
                spv.Add(string.Format("@{0}", sp));
            }

            string sql = "INSERT INTO " + TBLNAME + "(" + string.Join(" ,", sqlPara) +
                ") VALUES(" + string.Join(" ,", spv) + ")";
            try
            {
                using (SQLiteConnection cnn = new SQLiteConnection(cnnStr))
                {
                    cnn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cnn))
                    {
                        cmd.Parameters.Clear();

                        // Each AddWithValue name must match a generated placeholder, so a column
                        // added to sqlPara also needs a value bound here.
                        cmd.Parameters.AddWithValue("@dtime", wRec.dt);
                        cmd.Parameters.AddWithValue("@tag", wRec.tag);
                        cmd.Parameters.AddWithValue("@unit", wRec.unit);
                        cmd.Parameters.AddWithValue("@torque2", wRec.torque2);
                        cmd.Parameters.AddWithValue("@result", wRec.result);

                        cmd.ExecuteNonQuery();

                        // LastInsertRowId is read on the same connection right after the insert,
                        // so it is the rid of this row.
                        rcd = cnn.LastInsertRowId;

                    }
                }
            }
            catch (Exception ex)
            {
                CMM.showMSG(ex.Message);
            }
            return rcd;
        }
        
        /// <summary>
        /// Queries readings whose dtime lies between the two bounds, inclusive at both ends, and
        /// turns each row's columns into local values with defaults for NULLs. On failure it shows
        /// the message and writes the SQL to the console.
        /// </summary>
        public static void getHistory(DateTime dt0, DateTime dt1, string dbPath)
        {
            string cnnStr = string.Format("Data Source={0};Version=3;", dbPath);

            string sql = "SELECT dtime, tag, unit, torque1,"
                + " torque2, uplimit, downlimit  FROM " + TBLNAME + " WHERE dtime >= @DTStart AND dtime <= @DTEnd ";
            sql += "ORDER by Num ASC";

            try
            {
                using (SQLiteConnection cnn = new SQLiteConnection(cnnStr))
                {
                    cnn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cnn))
                    {
                        cmd.Parameters.Clear();
                        // The bounds are ordered so either argument order works. Example: dt0 =
                        // 10:00 and dt1 = 09:00 bind DTStart 09:00 and DTEnd 10:00. Equal values
                        // take the else branch and match that single instant.
                        if (dt0 < dt1)
                        {
                            cmd.Parameters.AddWithValue("@DTStart", dt0);  
                            cmd.Parameters.AddWithValue("@DTEnd", dt1);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@DTStart", dt1);
                            cmd.Parameters.AddWithValue("@DTEnd", dt0);
                        }
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // get unit and torque value to display string
                                int rUnit = (int)((rdr["unit"] as long?) ?? 0);
                                // A NULL or non-double torque2 reads as 0.0, so the display text
                                // then starts with 0 followed by the unit string.
                                double ColTorq = (rdr["torque2"] as double?) ?? 0.0;
                                string dispVal = string.Format("{0} {1}", ColTorq, CMM.getUnitStr(rUnit));
                                
                                string clrStr = "";
                                double tValue = 0.0;
                                double vUplimit = (rdr["uplimit"] as double?) ?? 0.0;
                                double vDnlimit = (rdr["downlimit"] as double?) ?? 0.0;
                                double torq1 = (rdr["torque1"] as double?) ?? 0.0;
                                tValue = ((rdr["torque1"] as double?) ?? 0.0) ;
                                // A NULL or non-DateTime dtime falls back to a fixed date. The
                                // format gives year/month/day with a 24-hour time.
                                DateTime ColDateTime = (rdr["dtime"] as DateTime?) ?? new DateTime(2000, 1, 1, 8, 0, 0);
                                string strColDateTime = ColDateTime.ToString("yyyy/MM/dd HH:mm:ss");


                           }



                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CMM.showMSG(ex.Message);
                Console.WriteLine( sql);
            }
            return;
        }
        /// <summary>
        /// With null, reads the remembered database path from HKEY_CURRENT_USER under a key named
        /// after the application; with a path, stores it and returns it. The value name includes
        /// APP.dbVer, so each database version remembers its own file.
        /// </summary>
        public static string setGetDefaultDB(string defPath)
        {
            string regKey = "HKEY_CURRENT_USER\\" + APP.appName;

            string dbKey = "DBFile" + APP.dbVer;
            // Registry.GetValue gives "NotSet" when the value is missing and null when the key is
            // missing. The null case is caught before File.Exists.
            string lastDB = (string)Microsoft.Win32.Registry.GetValue(regKey, dbKey, "NotSet");
            if (defPath == null)
            {
                // load from registry
                if (lastDB != null && File.Exists(lastDB))
                {
                    return lastDB;
                }
                return null;
            }
            // save to registry
            if(!defPath.Equals(lastDB)){
                // Writes only when the path has changed. Registry.SetValue creates the key if it
                // is absent.
                Microsoft.Win32.Registry.SetValue(regKey, dbKey, defPath);
            }
            return defPath;
        }
        /// <summary>
        /// Returns the remembered database if it still exists and passes validDB. Otherwise it
        /// creates a new one in the user's documents folder, remembers it and returns its path, or
        /// returns null if creation fails.
        /// </summary>
        public static string defaultDB()
        {
            string outDB=null;

            string testDb = setGetDefaultDB(null);

            if (testDb != null && File.Exists(testDb))
            {
                if (validDB(testDb))
                {
                    outDB = testDb;
                }
            }
            if(outDB == null)
            {
                // either not found or version incorrect, just use default location create new DB
                string myDocument = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                int fCount = 0;
                outDB = String.Format("{0}\\ttreader.db", myDocument);
                // Picks the first free name so an existing file is never overwritten. Example:
                // with ttreader.db and ttreader1.db present, the loop tries ttreader1.db and then
                // settles on ttreader2.db.
                while(File.Exists(outDB))
                {
                    fCount++;
                    outDB = String.Format("{0}\\ttreader{1}.db", myDocument,fCount);
                }
                if (!createHistDB(outDB)) return null;
                setGetDefaultDB(outDB);
            }

            return outDB;

        }
        /// <summary>
        /// Returns the chosen path, or null if the user cancels, declines the delete, or the delete
        /// or the creation fails.
        /// </summary>
        public static string fileNewDB()
        {
            string outDB = null;

            string testDb = setGetDefaultDB(null);

            // The dialog starts in the remembered database's folder when that file exists, and in
            // the documents folder otherwise. CheckFileExists false lets the user type a new name.
            SaveFileDialog openFileDB = new SaveFileDialog();
            openFileDB.Title = "Please Choose DB File Name...";

            if (testDb != null && File.Exists(testDb))
            {
                openFileDB.InitialDirectory = Path.GetDirectoryName(testDb);
            }
            else
            {
                openFileDB.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            openFileDB.CheckFileExists = false;
            openFileDB.Filter = "Database files (*.db)|*.db";

            if (openFileDB.ShowDialog() == System.Windows.Forms.DialogResult.OK && openFileDB.FileName != null)
            {
                outDB = openFileDB.FileName;
                // An existing file is deleted only after a Yes, so createHistDB below always
                // starts with no file.
                if (System.IO.File.Exists(openFileDB.FileName))
                {
                    DialogResult dlgRst = MessageBox.Show("File existed, Delete it?", "File existed", MessageBoxButtons.YesNo);
                    if (dlgRst == DialogResult.Yes)
                    {
                        try
                        {
                            File.Delete(openFileDB.FileName);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(string.Format("File Delete Failed:{0}!", ex.Message));
                            return null;
                        }
                    }
                    else if (dlgRst == DialogResult.No)
                    {
                        return null;
                    }
                }
                // On success the new file is recorded as the default, so later
                // setGetDefaultDB(null) calls return it.
                if (!createHistDB(outDB)) return null;
                setGetDefaultDB(outDB);
            }

            return outDB;

        }

        /// <summary>
        /// An existing file is opened as is with no validDB check; a new name is created as a fresh
        /// database, and null is returned if that fails.
        /// </summary>
        public static string dbOpenNew()
        {
            string outDB = null;

            string testDb = setGetDefaultDB(null);

            OpenFileDialog openFileDB = new OpenFileDialog();
            openFileDB.Title = "Please Choose DB File to Open or specify Name to Create...";

            if (testDb != null && File.Exists(testDb))
            {
                openFileDB.InitialDirectory = Path.GetDirectoryName(testDb);
            }
            else
            {
                openFileDB.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            // Unlike fileOpenDB, this dialog accepts names of files that do not exist, which is
            // what lets the method create one.
            openFileDB.CheckFileExists = false;
            openFileDB.Filter = "Database files (*.db)|*.db";
            
            if (openFileDB.ShowDialog() == System.Windows.Forms.DialogResult.OK && openFileDB.FileName != null)
            {
               outDB = openFileDB.FileName;
               if (System.IO.File.Exists(openFileDB.FileName))
               {
                   setGetDefaultDB(openFileDB.FileName);
                    return openFileDB.FileName;
               }
               if (!createHistDB(outDB)) return null;
               setGetDefaultDB(outDB);
            }

            return outDB;

        }

        /// <summary>
        /// Lets the user pick only an existing .db file, remembers it as the default and returns
        /// its path. Cancelling gives null, and no validDB check is made.
        /// </summary>
        public static string fileOpenDB()
        {
            // Try to load from registry last saved else default filename to User Document folder as default
            string testDb = setGetDefaultDB(null);
            
                       
            OpenFileDialog openFileDB = new OpenFileDialog();
            openFileDB.Title = "Please Choose DB File with name...";

            if (testDb != null && File.Exists(testDb))
            {
                openFileDB.InitialDirectory = Path.GetDirectoryName(testDb);
            }
            else
            {
                openFileDB.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            // CheckFileExists true makes the dialog itself reject missing files; the File.Exists
            // test below repeats that check.
            openFileDB.CheckFileExists = true;
            openFileDB.Filter = "Database files (*.db)|*.db";

            if (openFileDB.ShowDialog() == System.Windows.Forms.DialogResult.OK && openFileDB.FileName != null)
            {
                if (System.IO.File.Exists(openFileDB.FileName))
                {
                    setGetDefaultDB(openFileDB.FileName);
                    return openFileDB.FileName;
                }
            }

            return null;
            
        }

    }
}
