/*
 * Keeps protocol entries in the InterverProtocolList table of the SQLite file SysDB.db under
 * Files\DB. It can look entries up by Hex and TypeName, insert them, delete them by id and list
 * them by type name. The constructor creates the folder and file if needed and opens one
 * connection with the journal turned off. Every method runs on that connection and none of them
 * closes it, so one instance can serve many calls. Nothing here creates InterverProtocolList, so
 * the queries depend on the table already being in the file.
 */
using TelsaTec;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
namespace SHDaL
{
    public class SH_SysHelper
    {

        /// <summary>
        /// 数据库对象
        /// </summary>
        private SQLiteConnection m_dbConnection;

        /// <summary>
        /// BMS序列号记录.
        /// </summary>
        private const string bmsSnRecordTbName = "BMS_SN_Record";

        /// <summary>
        /// 数据库文件名
        /// </summary>
        readonly string _dataBasePath = AppDomain.CurrentDomain.BaseDirectory + @"Files\DB\SysDB.db";

        /// <summary>
        /// 当前时刻的数据库表名称.
        /// </summary>
        private readonly string _realTableName = "";
        private List<Dictionary<double, string>> _rows = new List<Dictionary<double, string>>();
        /// <summary>
        /// 构造方法 默认不创建新表
        /// </summary>
        public SH_SysHelper()
        {
            CreateDatabase();
        }
        #region 表是否存在.
        /// <summary>
        /// 查看表是否存在
        /// </summary>
        private bool IsTableExist(string tbName)
        {
            //查表中有没有建表的名字 如果已经建过 这张表就可以不要再次建了
            string sql = "select count(1) from sqlite_master where [type]='table' and [name]=@name;";
            SQLiteCommand TableSql = new SQLiteCommand(sql, m_dbConnection);
            TableSql.Parameters.AddWithValue("@name", tbName ?? "");
            var rs = '0' + TableSql.ExecuteScalar()?.ToString();//如果查不到 返回空
            if (int.TryParse(rs, out int i))
            {
                return i > 0;
            }
            return false;
        }
        #endregion

        private void CreateDatabase()
        {
            if (!Directory.Exists(Path.GetDirectoryName(_dataBasePath))) Directory.CreateDirectory(Path.GetDirectoryName(_dataBasePath));

            if (!File.Exists(_dataBasePath)) SQLiteConnection.CreateFile(_dataBasePath);

            // A new connection is opened only when none is open, so a repeated call keeps the
            // existing one.
            if (m_dbConnection == null || m_dbConnection.State != System.Data.ConnectionState.Open)
            {
                //连接文件
                m_dbConnection = new SQLiteConnection($@"Data Source={_dataBasePath};Version=3;");
                m_dbConnection.Open();

                using (SQLiteCommand cmd = m_dbConnection.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA journal_mode=Off;PRAGMA synchronous = full;";
                    cmd.ExecuteNonQuery();
                }
            }
        }
        void CloseDatabase()
        {
            if (m_dbConnection != null)
            {
                if (m_dbConnection.State == System.Data.ConnectionState.Open)
                {
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();

                }
            }
        }

        public bool DeleteItem(string id)
        {
            try
            {
                string sql = "delete from InterverProtocolList where id=@id;vacuum;";
                SQLiteCommand TableSql = new SQLiteCommand(sql, m_dbConnection);
                TableSql.Parameters.AddWithValue("@id", id ?? "");
                // Any completed delete gives true, even when no row has that id; only an exception
                // gives false.
                return TableSql.ExecuteNonQuery() > -1;
            }
            catch
            {
                return false;
            }
        }

        public bool IsInterverExist(string hex, string typeName)
        {
            try
            {
                string sql = "select * from [InterverProtocolList] tb where tb.Hex=@hex and tb.TypeName=@typeName;";
                SQLiteCommand TableSql = new SQLiteCommand(sql, m_dbConnection);
                TableSql.Parameters.AddWithValue("@hex", hex ?? "");
                TableSql.Parameters.AddWithValue("@typeName", typeName ?? "");
                // ExecuteScalar returns the first column of the first matching row. With no match
                // the prefixed '0' gives "0", which reads as false; a match is true only when that
                // value parses to a positive integer.
                var num = '0' + TableSql.ExecuteScalar()?.ToString();//如果查不到 返回空
                if (int.TryParse(num, out int i))
                {
                    return i > 0;
                }
                return false;
            }
            catch
            {
                // An error counts as found, the same answer as a matching row.
                return true;
            }
        }

        public bool Add(InterverProtocolInfo ipi)
        {
            try
            {
                string sql = "insert into [InterverProtocolList](TypeName,Hex,CnName,EnName) values(@typeName,@hex,@cnName,@enName);";

                SQLiteCommand TableSql = new SQLiteCommand(sql, m_dbConnection);
                TableSql.Parameters.AddWithValue("@typeName", ipi.TypeName ?? "");
                TableSql.Parameters.AddWithValue("@hex", ipi.Hex ?? "");
                TableSql.Parameters.AddWithValue("@cnName", ipi.CnName ?? "");
                TableSql.Parameters.AddWithValue("@enName", ipi.EnName ?? "");
                // Null fields are stored as empty strings; the result is true when one row was
                // inserted.
                return TableSql.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        public List<InterverProtocolInfo> GetList(string typeName)
        {
            // Every returned list starts with one default entry, placed ahead of the rows read
            // from the table.
            List<InterverProtocolInfo> protocols = new List<InterverProtocolInfo>() { new InterverProtocolInfo() };

            string sql = " select  *  from [InterverProtocolList] t where t.typename=@typeName;";
            SQLiteCommand cmd = new SQLiteCommand(sql, m_dbConnection);
            cmd.Parameters.AddWithValue("@typeName", typeName ?? "");
            
            // The reader is opened outside the try, so a failing query throws to the caller
            // instead of returning the default list.
            SQLiteDataReader reader = cmd.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    // Hex is padded to at least two characters, e.g. A becomes 0A; an Id that does
                    // not parse throws, which ends the loop and returns the rows read so far.
                    var protocol = new InterverProtocolInfo()
                    {
                        Id = int.Parse(reader["Id"].ToString()),
                        TypeName = reader["TypeName"].ToString(),
                        Hex = reader["Hex"].ToString().PadLeft(2, '0'),
                        EnName = $"{reader["EnName"]}",
                        CnName = $"{reader["CnName"]}"
                    };
                    // DisplayName joins both names, e.g. EnName Run and CnName X give Run(X).
                    protocol.DisplayName = $"{protocol.EnName}({protocol.CnName})";
                    protocols.Add(protocol);
                }
                return protocols;
            }
            catch
            {
            }
            finally
            {
                reader.Close();
                cmd.Dispose();
            }
            return protocols;

        }

    }
}
