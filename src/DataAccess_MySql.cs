/*
 * Runs MySQL commands over one shared MySqlConnection and an optional MySqlTransaction. Each
 * execute and fill method first passes the command text to checkSql and returns early if it
 * reports true. Otherwise it binds the command to the shared connection, enlists it in the active
 * transaction, and opens the connection when it is closed. Outside a transaction, the scalar,
 * non-query and fill methods close the connection afterwards, while ExecuteReader leaves it open
 * for the reader. BeginTransaction keeps the connection open until Commit or Rollback clears the
 * flag and closes it.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Configuration;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;

namespace com.alrato.zalrilor.FrameWork
{
    /// <summary>
    /// 数据访问访问
    /// </summary>
    public class DataAccess_MySql
    {
        /// <summary>
        /// Every command of this instance runs over this one connection, which is also the one a
        /// transaction is started on.
        /// </summary>
        private MySqlConnection _connection;//sql数据库连接
        public string _connectstring;
        private MySqlTransaction _sqltransaction;
        /// <summary>
        /// True between BeginTransaction and Commit or Rollback. While it is set, commands get
        /// _sqltransaction and the connection is not closed after each call.
        /// </summary>
        private bool _transaction;

        /// <summary>
        /// Reads the connection string from the appSettings key ConnectString_API.
        /// </summary>
        public DataAccess_MySql()
            : this(ConfigurationManager.AppSettings["ConnectString_API"])
        { }

        public DataAccess_MySql(string connectstring)
        {
            _connectstring = connectstring;
            _connection = new MySqlConnection(_connectstring);
        }

        /// <summary>
        /// 当执行完程序之后,GC到析构函数，确定是否已经有了提交或者回滚操作
        /// </summary>
        ~DataAccess_MySql()
        {
            // The finalizer thread must not throw: under .NET 4 an unhandled exception there ends
            // the process, so an abandoned transaction is only traced.
            if (_transaction)
            {
                System.Diagnostics.Trace.TraceError("有尚未提交或回滚的事务。请检查");
            }
        }
        /// <summary>
        /// 连接String
        /// </summary>
        public string ConnectString
        {
            get
            {
                return _connectstring;
            }
            set
            {
                _connectstring = value;
                _connection.ConnectionString = _connectstring;
            }
        }

        #region 类方法

        /// <summary>
        /// Returns false for every input, so the early-return checks in the execute and fill
        /// methods never stop a command.
        /// </summary>
        public bool checkSql(string sSql)
        {
            return false;
        }

        /// <summary>
        /// 连接对象
        /// </summary>
        public MySqlConnection Connection
        {
            get
            {
                return _connection;
            }
            set
            {
                // Replaces only the connection object; ConnectString keeps returning the last
                // string assigned through it.
                _connection = value;
            }
        }
        /// <summary>
        /// 用默认的连接字符串连接数据库
        /// </summary>
        public void Connect()
        {//
            // Only a Closed connection is opened, and an open one is reused as it is.
            if (_connection.State == ConnectionState.Closed)
            {
                _connection.Open();

            }
        }
        /// <summary>
        /// 连接数据库
        /// </summary>
        /// <param name="connectString">连接字符串</param>
        public void Connect(string connectString)
        {//
            _connectstring = connectString;
            _connection.ConnectionString = _connectstring;
            Connect();
        }
        /// <summary>
        /// 断开数据库连接
        /// </summary>
        public void DisConnect()
        {
            // Only an Open connection is closed; any other state is left alone.
            if (_connection.State == ConnectionState.Open)
            {
                _connection.Close();
            }
        }
        /// <summary>
        /// DataReader方式访问数据
        /// </summary>
        /// <param name="command">执行命令</param>
        public MySqlDataReader ExecuteReader(MySqlCommand command)
        {

            // If checkSql reports true, the call ends with null before the connection is touched.
            if (checkSql(command.CommandText)) return null;

            if (_connection.State == ConnectionState.Closed)
            {
                Connect();
            }
            command.Connection = _connection;
            if (_transaction)
            {
                command.Transaction = _sqltransaction;
            }
            // The connection stays open for the reader. It is closed later by DisConnect or by the
            // finally block of the next call made outside a transaction.
            return command.ExecuteReader();
        }
        public MySqlDataReader ExecuteReader(MySqlCommand command, CommandBehavior behavior)
        {

            if (checkSql(command.CommandText)) return null;

            if (_connection.State == ConnectionState.Closed)
            {
                Connect();
            }
            command.Connection = _connection;
            if (_transaction)
            {
                command.Transaction = _sqltransaction;
            }
            // With CommandBehavior.CloseConnection, closing the reader also closes the shared
            // connection; with other behaviors the connection stays open, as in the overload
            // above.
            return command.ExecuteReader(behavior);
        }
        /// <summary>
        /// DataReader方式
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="parameters">参数集合</param>
        /// <returns></returns>
        public MySqlDataReader ExecuteReader(string sql, params MySqlParameter[] parameters)
        {
            
            MySqlCommand command = new MySqlCommand(sql);
            for (int i = 0; i < parameters.Length; i++)
            {
                // The given parameters are attached to a new command, which is then run through
                // the command overload.
                command.Parameters.Add(parameters[i]);
            }
            return ExecuteReader(command);
        }

        /// <summary>
        /// 返回受影响的行数
        /// </summary>
        /// <param name="command">命令</param>
        /// <returns></returns>
        public int ExecuteNonQuery(MySqlCommand command)
        {
            
            // If checkSql reports true, this returns 0 rows affected without running the command.
            if (checkSql(command.CommandText)) return 0;

            try
            {
                // Connect runs inside the try block, so the finally block also closes the
                // connection when opening or executing fails outside a transaction.
                Connect();
                command.Connection = _connection;
                if (_transaction)
                {
                    command.Transaction = _sqltransaction;
                }
                return command.ExecuteNonQuery();
            }
            finally
            {
                // Inside a transaction, the connection is left open for the next command and for
                // Commit or Rollback.
                if (!_transaction)
                {
                    DisConnect();
                }
            }
        }

        /// <summary>
        /// 返回受影响的行数
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="parameters">参数</param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sql, params MySqlParameter[] parameters)
        {
            
            MySqlCommand command = new MySqlCommand(sql);
            for (int i = 0; i < parameters.Length; i++)
            {
                command.Parameters.Add(parameters[i]);
            }
            return ExecuteNonQuery(command);
        }

        /// <summary>
        /// 第一行第一列,作用于单记录多表取数
        /// </summary>
        /// <param name="command">命令</param>
        /// <returns></returns>
        public object ExecuteScalar(MySqlCommand command)
        {
            
            // If checkSql reports true, this returns a boxed int 0 without running the command.
            if (checkSql(command.CommandText)) return 0;

            try
            {
                Connect();
                command.Connection = _connection;
                if (_transaction)
                {
                    command.Transaction = _sqltransaction;
                }
                // Returns the first column of the first row, null when there are no rows, and
                // DBNull when that cell is NULL.
                return command.ExecuteScalar();
            }
            finally
            {
                if (!_transaction)
                {
                    DisConnect();
                }
            }
        }

        /// <summary>
        /// 第一行第一列
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="parameters">参数集合</param>
        /// <returns></returns>
        public object ExecuteScalar(string sql, params MySqlParameter[] parameters)
        {
            
            MySqlCommand command = new MySqlCommand(sql);
            for (int i = 0; i < parameters.Length; i++)
            {
                command.Parameters.Add(parameters[i]);
            }
            return ExecuteScalar(command);
        }

        /// <summary>
        /// DataSet
        /// </summary>
        /// <param name="command"></param>
        /// <param name="dataset"></param>
        public void FillDataSet(MySqlCommand command, DataSet dataset)
        {
            
            // If checkSql reports true, this returns without touching the DataSet.
            if (checkSql(command.CommandText)) return ;

            command.Connection = _connection;
            MySqlDataAdapter adapter = new MySqlDataAdapter(command);
            if (_transaction)
            {
                command.Transaction = _sqltransaction;
            }
            // Opens the connection itself and, outside a transaction, closes it even if Fill throws.
            Connect();
            try
            {
                adapter.Fill(dataset);
            }
            finally
            {
                if (!_transaction)
                {
                    DisConnect();
                }
            }
        }

        /// <summary>
        /// DataTable
        /// </summary>
        /// <param name="command"></param>
        /// <param name="table"></param> 
        public void FillDataSet(MySqlCommand command, DataTable table)
        {
            if (checkSql(command.CommandText)) return;

            command.Connection = _connection;
            MySqlDataAdapter adapter = new MySqlDataAdapter(command);
            // The connection is opened before the transaction is attached. Either order works,
            // because the command runs only inside Fill.
            Connect();
            if (_transaction)
            {
                command.Transaction = _sqltransaction;
            }
            try
            {
                adapter.Fill(table);
            }
            finally
            {
                if (!_transaction)
                {
                    DisConnect();
                }
            }
        }

        /// <summary>
        /// DataTable
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="table"></param>
        public void FillDataSet(string sql, DataTable table)
        {
            
            // The command has no parameters, so the SQL text runs exactly as given.
            MySqlCommand command = new MySqlCommand(sql);
            FillDataSet(command, table);
 
        }
        /// <summary>
        /// DataSet制定表
        /// </summary>
        /// <param name="command"></param>
        /// <param name="dataset"></param>
        /// <param name="srcTable"></param>
        public void FillDataSet(MySqlCommand command, DataSet dataset, string srcTable)
        {
            
            // A srcTable that the DataSet does not hold yet is added to it.
            FillDataSet(command, dataset.Tables[srcTable] ?? dataset.Tables.Add(srcTable));
            
        }

        public void FillDataSet(string sql, DataSet dataset, string srcTable)
        {
            
            MySqlCommand command = new MySqlCommand(sql);
            // Works like the command overload above, with the SQL text wrapped in a new command
            // that has no parameters.
            FillDataSet(command, dataset.Tables[srcTable] ?? dataset.Tables.Add(srcTable));
            
        }

        /// <summary>
        /// 开始事务，设置事务级
        /// </summary>
        public void BeginTransaction()
        {
            // The connection must be open before BeginTransaction can start a transaction on it.
            Connect();
            _transaction = true;
            _sqltransaction = Connection.BeginTransaction();
        }

        /// <summary>
        /// 开始事务,反正事务级
        /// </summary>
        /// <param name="connectString"></param>
        public void BeginTransaction(string connectString)
        {
            // Connect(string) assigns the connection string before opening the connection.
            Connect(connectString);
            _transaction = true;
            _sqltransaction = Connection.BeginTransaction();
        }

        /// <summary>
        /// 回滚
        /// </summary>
        public void Rollback()
        {
            // Requires an earlier BeginTransaction; if none was started, _sqltransaction is null
            // and this throws.
            _sqltransaction.Rollback();
            _transaction = false;
            // The flag is cleared before the connection closes, so later commands run outside a
            // transaction and close the connection after themselves.
            DisConnect();
        }

        /// <summary>
        /// 提交
        /// </summary>
        public void Commit()
        {
            _sqltransaction.Commit();
            _transaction = false;
            // After the commit the connection is closed, and the next command opens it again on
            // its own.
            DisConnect();
        }
        /// <summary>
        /// 得到数据库的字段长度
        /// </summary>
        /// <param name="table">表名</param>
        /// <param name="column">字段名</param>
        /// <returns></returns>
        public short GetColumnLength(string table, string column)
        {
            // The declared character length, read from MySQL's catalog for the current database.
            // The reader is closed here, so inside a transaction it does not block the next command.
            string strSql = @"select CHARACTER_MAXIMUM_LENGTH from information_schema.COLUMNS where TABLE_SCHEMA = DATABASE() and COLUMN_NAME = @column and TABLE_NAME = @table limit 1";
            MySqlCommand command = new MySqlCommand(strSql);
            command.Parameters.Add("@column", MySqlDbType.String, 50);
            command.Parameters["@column"].Value = column;
            command.Parameters.Add("@table", MySqlDbType.String, 50);
            command.Parameters["@table"].Value = table;

            try
            {
                using (MySqlDataReader reader = ExecuteReader(command))
                {
                    if (reader.Read())
                    {
                        return reader.GetInt16(0);
                    }
                }
            }
            finally
            {
                if (!_transaction)
                {
                    DisConnect();
                }
            }
            // A result of -1 means no column with that name was found in that table of the current
            // database.
            return -1;
        }

        /// <summary>
        /// 获得数据库的日期
        /// </summary>
        /// <returns></returns>
        public DateTime GetDate()
        {
            string strSql = "SELECT NOW()";
            // NOW() gives the MySQL server's current date and time as a DateTime, so the value
            // reflects the database clock, not the web server's.
            return (DateTime)ExecuteScalar(strSql);
        }
        #endregion
    }
}
