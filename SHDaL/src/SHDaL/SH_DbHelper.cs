/*
 * Stores tabular records and serial-number entries in the SQLite file RecordData.db, under
 * Files\DB in the application's base directory. The constructor creates the folder, the file and
 * the connection, turns off the journal, and makes sure the serial-number table exists. The data
 * table named at construction is only created by InsertRows, from the keys of its first row. Every
 * public method closes and disposes the shared connection when it finishes, so one instance serves
 * a single public call and the next call needs a new instance. Row keys of type double become
 * column names such as Column601, and GetDatas pages through rows 10000 at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace SHDaL
{
    /// <summary>
    /// 数据库操作
    /// </summary>
    public class SH_DbHelper
    {
        /// <summary>
        /// 数据库对象
        /// </summary>
        SQLiteConnection MyDbConnection;

        /// <summary>
        /// BMS序列号记录.
        /// </summary>
        private const string bmsSnRecordTbName = "BMS_SN_Record";

        /// <summary>
        /// 数据库文件名
        /// </summary>
        readonly string _dataBasePath = AppDomain.CurrentDomain.BaseDirectory + @"Files\DB\RecordData.db";

        /// <summary>
        /// 当前时刻的数据库表名称.
        /// </summary>
        private readonly string _realTableName = "";
        /// <summary>
        /// Rows from the latest InsertRows call; CreateTable and FillTable both read them, and
        /// while the list is empty CreateTable skips the data table.
        /// </summary>
        private List<Dictionary<double, string>> _rows = new List<Dictionary<double, string>>();
        /// <summary>
        /// 构造方法 默认不创建新表
        /// </summary>
        public SH_DbHelper(string realTableName)
        {
            // The table name must be set before CreateDatabase runs, because CreateDatabase calls
            // CreateTable, which reads it.
            _realTableName = realTableName;
            // Opens the connection that stays open until the first public method closes it.
            CreateDatabase();
        }

        /// <summary>
        /// Returns the count from FillTable, and -100 when creating the table or inserting fails.
        /// </summary>
        public int InsertRows(List<Dictionary<double, string>> rows)
        {
            try
            {
                // The rows must be stored before CreateTable runs, because it takes the new
                // table's columns from the first row.
                _rows = rows;
                // CreateTable swallows its own errors, so a table that failed to appear makes
                // FillTable return -100; a null or empty list also ends at -100, through an
                // exception in CreateTable or FillTable.
                CreateTable(); int i = FillTable();
                // The connection is closed even on success, so this instance cannot run another
                // call.
                CloseDatabase();
                return i;
            }
            catch
            {
                CloseDatabase();
                return -100;
            }
        }

        /// <summary>
        /// 转义表名中的右方括号.
        /// </summary>
        private static string EscapeName(string name)
        {
            // Doubling ] keeps a name like a]b inside its brackets as [a]]b]; a null name becomes
            // an empty one.
            return (name ?? "").Replace("]", "]]");
        }

        /// <summary>
        /// 创建表格
        /// </summary>
        private void CreateTable()
        {
            //拼接建表的字符串 内含一套固定的表
            string sql = "";
            // The data table is built only once and only when rows are present, so the
            // constructor's call, made with no rows, creates at most the serial-number table.
            if (!string.IsNullOrEmpty(_realTableName) && !IsTableExist(_realTableName) && _rows.Count > 0)
            {
                sql = string.Format(@"create table  [{0}]  (", EscapeName(_realTableName));
                var firstRow = _rows[0];
                foreach (var item in firstRow.Keys)
                {
                    // Column types follow the key: 601 gets varchar(50), 602 gets int, and every
                    // other key gets varchar(2000).
                    var columnType = "varchar(2000)";
                    if (item == 601) columnType = "varchar(50)";
                    else if (item == 602) columnType = "int";
                    string realName = "[Column" + item + "]";
                    // A fractional key such as 12.5 gives Column12.5, and the dot becomes an
                    // underscore, Column12_5, which matches the names FillTable builds.
                    if (realName.Contains("."))
                    {
                        realName = realName.Replace(".", "_");
                    }
                    sql += realName + string.Format("  {0},", columnType);
                }
                // Drops the comma after the last column before closing the list.
                sql = sql.TrimEnd(',') + ");";

            }

            //创建一张SN显示表
            if (!IsTableExist(bmsSnRecordTbName))
            {
                // Both statements go into the same text, so one command can create the data table
                // and the serial-number table together.
                sql += "create table  [BMS_SN_Record]  ([SN] varchar(100) not null,[SoftVer] varchar(1000) not null,[Time] datetime not null);";
                // The new serial-number table gets a seed row with SN and SoftVer both 'test',
                // stamped with the current time as text; IsSnExist purges it after two months like
                // any other row.
                sql += string.Format("insert into [BMS_SN_Record] values('test','test','{0}');", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }


            //创建表格
            if (!string.IsNullOrEmpty(sql))
            {
                // Errors are swallowed here, so a failed create only shows up later, when
                // FillTable returns -100.
                try
                {
                    SQLiteCommand TableSql = new SQLiteCommand(sql, MyDbConnection);
                    TableSql.ExecuteNonQuery();
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// 删除指定表.
        /// </summary>
        public bool RemoveTable(string tbName)
        {
            try
            {
                string sql = string.Format(@"DROP TABLE IF EXISTS [{0}];vacuum;", EscapeName(tbName));
                SQLiteCommand TableSql = new SQLiteCommand(sql, MyDbConnection);
                // Any completed command gives true, including when the table did not exist; only
                // an exception gives false.
                return TableSql.ExecuteNonQuery() > -1;
            }
            catch
            {
                return false;
            }
            finally
            {
                CloseDatabase();
            }
        }

        /// <summary>
        /// 查看表是否存在
        /// </summary>
        private bool IsTableExist(string tbName)
        {
            //查表中有没有建表的名字 如果已经建过 这张表就可以不要再次建了
            string sql = "select count(1) from sqlite_master where [type]='table' and [name]=@name;";
            SQLiteCommand TableSql = new SQLiteCommand(sql, MyDbConnection);
            TableSql.Parameters.AddWithValue("@name", tbName ?? "");
            // Prefixing the char '0' turns a count of 1 into "01", which still parses to 1, and
            // turns a null scalar into "0", so a missing result reads as false.
            var rs = '0' + TableSql.ExecuteScalar()?.ToString();//如果查不到 返回空
            if (int.TryParse(rs, out int i))
            {
                return i > 0;
            }
            return false;
        }

        /// <summary>
        /// 创建基地 也即是 数据库
        /// </summary>
        private void CreateDatabase()
        {
            //文件夹不存在的话 就创建文件夹
            if (!Directory.Exists(Path.GetDirectoryName(_dataBasePath))) Directory.CreateDirectory(Path.GetDirectoryName(_dataBasePath));

            //文件不存在的话 就创建文件
            if (!File.Exists(_dataBasePath)) SQLiteConnection.CreateFile(_dataBasePath);

            //连接文件(创建连接对象) 
            MyDbConnection = new SQLiteConnection($@"Data Source={_dataBasePath};Version=3;");
            MyDbConnection.Open();//打开

            using (SQLiteCommand cmd = MyDbConnection.CreateCommand())
            {
                // No rollback journal is kept, and synchronous full makes each write wait until it
                // reaches disk.
                cmd.CommandText = "PRAGMA journal_mode=Off;PRAGMA synchronous = full;";
                cmd.ExecuteNonQuery();
            }
            //创建表格
            CreateTable();
        }
        /// <summary>
        /// 向表内更新数据
        /// </summary>
        private int FillTable()
        {
            try
            {
                string sql = "";
                //拼接列字符串
                string columnStr = "(";
                // The column list comes from the first row only; an empty list throws here and is
                // reported as -100.
                var firstRow = _rows[0];
                foreach (var item in firstRow.Keys)
                {
                    string realName = "[Column" + item + "]";
                    if (realName.Contains("."))
                    {
                        realName = realName.Replace(".", "_");
                    }
                    columnStr += realName + ",";
                }
                columnStr = columnStr.TrimEnd(',') + ")";

                // Values are matched to columns by position, so every row must hold the same
                // number of entries, in the same key order, as the first row.
                foreach (var row in _rows)
                {    //insert into student(name,id,sex) values('小明','1004','男')
                     //拼接插入的数据
                    string ts = "insert into  [" + EscapeName(_realTableName) + "]";

                    string rowStr = "";
                    var j = 0;
                    // Single quotes are removed rather than escaped, so O'Neil is stored as ONeil,
                    // and a null value becomes the empty literal ''.
                    foreach (var item in row.Values)
                    {
                        // The second value of each row is cast to int whatever its key is, e.g.
                        // "12" becomes cast('12' as int).
                        if (j == 1)
                        {
                            rowStr += string.Format("cast('{0}' as int),", (item?.ToString().Replace("'", "")));
                        }
                        else
                        {
                            rowStr += string.Format("'{0}',", (item?.ToString().Replace("'", "")));
                        }
                        j++;
                    }
                    rowStr = " values  (" + rowStr.TrimEnd(',') + ");";
                    ts = ts + columnStr + rowStr;
                    // All inserts are joined into one command text and run with a single
                    // ExecuteNonQuery.
                    sql += ts;
                }

                SQLiteCommand TableSql = new SQLiteCommand(sql, MyDbConnection);
                return TableSql.ExecuteNonQuery();
            }
            catch
            {
                // Any failure here, including a missing table, is reported as -100.
                return -100;
            }
        }

        /// <summary>
        /// 关闭数据库
        /// </summary>
        void CloseDatabase()
        {
            if (MyDbConnection != null)
            {
                // Close and Dispose run only while the connection is open; a connection that is
                // already closed is left as it is.
                if (MyDbConnection.State == ConnectionState.Open)
                {
                    MyDbConnection.Close();
                    MyDbConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// 获取表名.
        /// </summary>
        public List<string> GetTableNames()
        {
            List<string> tableNames = new List<string>();
            try
            {
                // The serial-number table is left out, so only data tables are listed.
                string sql = $"select name from sqlite_master where [type]='table' " +
                    $" and  [name]<>'{bmsSnRecordTbName}';";
                SQLiteCommand TableSql = new SQLiteCommand(sql, MyDbConnection);
                var read = TableSql.ExecuteReader();
                while (read.Read())
                {
                    string name = $"{read["name"]}";
                    tableNames.Add(name);
                }
                read.Close();
                return tableNames;
            }
            catch (Exception)
            {
                // On failure the names read before the error are still returned.
                return tableNames;
            }
            finally
            {
                CloseDatabase();
            }
        }

        /// <summary>
        /// 查看文件中是否有S/N序列号.
        /// </summary>
        public bool IsSnExist(string sn, string ver)
        {
            try
            {
                // Checking also deletes every record whose Time text is older than two months; the
                // yyyy-MM-dd HH:mm:ss format makes text comparison follow time order.
                string sql = $"delete from [{bmsSnRecordTbName}] where [time]<@time;vacuum;";
                sql += $"select count(1) from [{bmsSnRecordTbName}] snr where snr.SN=@sn and snr.SoftVer=@ver;";
                SQLiteCommand TableSql = new SQLiteCommand(sql, MyDbConnection);
                TableSql.Parameters.AddWithValue("@time", DateTime.Now.AddMonths(-2).ToString("yyyy-MM-dd HH:mm:ss"));
                TableSql.Parameters.AddWithValue("@sn", sn ?? "");
                TableSql.Parameters.AddWithValue("@ver", ver ?? "");
                // A null result becomes "0" and reads as false.
                var num = '0' + TableSql.ExecuteScalar()?.ToString();//如果查不到 返回空
                if (int.TryParse(num, out int i))
                {
                    return i > 0;
                }
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                CloseDatabase();
            }
        }

        /// <summary>
        /// 插入S/N号.
        /// </summary>
        public bool AddBmsSn(string sn, string ver)
        {
            try
            {
                string sql = $"insert into [{bmsSnRecordTbName}](SN,SoftVer,Time) values(@sn,@ver,@time);";
                SQLiteCommand TableSql = new SQLiteCommand(sql, MyDbConnection);
                TableSql.Parameters.AddWithValue("@sn", sn ?? "");
                TableSql.Parameters.AddWithValue("@ver", ver ?? "");
                // Time is stored as text in the same format that IsSnExist compares against when
                // purging.
                TableSql.Parameters.AddWithValue("@time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                return TableSql.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                CloseDatabase();
            }
        }


        /// <summary>
        ///  获取表格前10条数据.
        /// </summary>
        public DataTable GetData_Top10()
        {
            // A missing table or an empty name gives null, and the connection is still closed.
            if (!string.IsNullOrEmpty(_realTableName) && IsTableExist(_realTableName))
            {
                DataTable cDt = null;
                // Query errors are not caught here; they pass to the caller after the finally
                // block closes the connection.
                try
                {
                    // limit 0,10 skips no rows and returns at most ten.
                    string sql = $"SELECT * FROM [{EscapeName(_realTableName)}] limit 0,10;";
                    SQLiteCommand selectSql = new SQLiteCommand(sql, MyDbConnection);
                    var read = selectSql.ExecuteReader();
                    //数据库文件读取到 数据表中
                    cDt = new DataTable();
                    cDt.Load(read);
                    read.Close();
                    // An existing but empty table also gives null rather than an empty DataTable.
                    if (cDt.Rows.Count > 0)
                    {
                        return cDt;
                    }
                    return null;
                }
                finally
                {
                    CloseDatabase();
                }
            }
            CloseDatabase();
            return null;
        }
        /// <summary>
        /// 读取数据.
        /// </summary>
        public DataTable GetDatas(int pageIndex, ref bool isTheEnd)
        {
            if (!string.IsNullOrEmpty(_realTableName) && IsTableExist(_realTableName))
            {
                DataTable cDt = new DataTable();
                try
                {

                    // Pages hold 10000 rows: pageIndex 2 skips 20000 rows and returns rows 20001
                    // to 30000.
                    var skipNum = 10000 * pageIndex;
                    //有固定的表格列.
                    string sql = $" select  *  from [{EscapeName(_realTableName)}] tr where tr.Column601 is not NULL limit {skipNum},{10000};";

                    // Rows whose Column601 is NULL are skipped; a table without Column601 makes
                    // the query fail, which is caught below and ends paging.
                    SQLiteCommand selectSql = new SQLiteCommand(sql, MyDbConnection);
                    var read = selectSql.ExecuteReader();

                    //数据库文件读取到 数据表中
                    var schemaTable = read.GetSchemaTable();
                    //获取表头
                    foreach (DataRow row in schemaTable.Rows)
                    {
                        // Column 0 of the schema table holds the column name; every result column
                        // is typed as string.
                        cDt.Columns.Add(row[0] + "", System.Type.GetType("System.String"));
                    }
                    var columnCount = schemaTable.Rows.Count;
                    try
                    {
                        // An error while reading stops the loop but keeps the rows already added.
                        while (read.Read())
                        {
                            DataRow row = cDt.NewRow();
                            bool hasError = false;//正常
                            for (int j = 0; j < columnCount; j++)
                            {
                                try
                                {
                                    // Each value gets a trailing space, so 5 becomes "5 " and NULL
                                    // becomes " ".
                                    row[j] = read[j] + " ";
                                }
                                catch
                                {
                                    //如果数据异常 标记下数据是异常的
                                    hasError = true;
                                    break;
                                }
                            }
                            // A row with a bad value is dropped whole, and reading goes on with
                            // the next row.
                            if (!hasError)
                            {
                                cDt.Rows.Add(row);
                            }
                        }
                    }
                    catch
                    {
                    }
                    read.Close();
                    if (cDt.Rows.Count > 0)
                    {
                        //小于1万是末尾数据.
                        if (cDt.Rows.Count < 10000)
                        {
                            isTheEnd = true;
                        }
                        return cDt;
                    }
                    else
                    {
                        isTheEnd = true;
                        return null;
                    }
                }
                catch
                {
                    isTheEnd = true;
                    return null;
                }
                finally
                {
                    CloseDatabase();
                }
            }
            CloseDatabase();
            return null;
        }

    }
}
