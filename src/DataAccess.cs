/*
 * Runs SQL Server commands over one shared SqlConnection and an optional SqlTransaction. Each
 * execute and fill method binds the command to that connection, enlists it in the transaction when
 * one is active, and opens the connection if it is closed. Outside a transaction, the scalar,
 * non-query and fill methods close the connection when they finish, while ExecuteReader leaves it
 * open for the reader. BeginTransaction opens the connection and keeps it open until Commit or
 * Rollback clears the flag and closes it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace com.alrato.zalrilor.FrameWork
{
	/// <summary>
	/// 数据访问访问
	/// </summary>
	public class DataAccess
	{
		/// <summary>
		/// Shared by every command this instance runs, so all commands inside a transaction go over
		/// the same open connection.
		/// </summary>
		private SqlConnection _connection;//sql数据库连接
		public  string _connectstring;
		private SqlTransaction _sqltransaction;
		/// <summary>
		/// True between BeginTransaction and Commit or Rollback. While it is set, the execute
		/// methods attach _sqltransaction and do not close the connection.
		/// </summary>
		private bool _transaction;

		/// <summary>
		/// Reads the connection string from the appSettings key ConnectString.
		/// </summary>
		public DataAccess()
            : this(ConfigurationManager.AppSettings["ConnectString"])
		{}

		public DataAccess(string connectstring)
		{
			_connectstring=connectstring;
			_connection=new SqlConnection(_connectstring);
		}

		/// <summary>
		/// 当执行完程序之后,GC到析构函数，确定是否已经有了提交或者回滚操作
		/// </summary>
		~DataAccess()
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
			// SqlConnection rejects a new connection string while it is open, so set this only
			// when the connection is closed.
			set
			{
				_connectstring=value;
				_connection.ConnectionString=_connectstring;
			}
		}
		/// <summary>
		/// 连接对象
		/// </summary>
		public SqlConnection Connection
		{
			get
			{
				return _connection;
			}
			set
			{
				// Replaces only the connection object; ConnectString keeps returning the last
				// string assigned through it.
				_connection =value;
			}
		}
        /// <summary>
        /// 用默认的连接字符串连接数据库
        /// </summary>
        public void Connect()
        {//
            // Only a Closed connection is opened and an open one is reused, because
            // SqlConnection.Open throws when the connection is already open.
            if (_connection.State != ConnectionState.Closed)
                return;

            _connection.Open();				
        }
        /// <summary>
        /// 连接数据库
        /// </summary>
        /// <param name="connectString">连接字符串</param>
        public void Connect(string connectString)
        {//
            // The same rule as the ConnectString setter applies: the connection must be closed, or
            // assigning the string throws.
            _connectstring = connectString;
            _connection.ConnectionString = _connectstring;
            Connect();
        }
        /// <summary>
        /// 断开数据库连接
        /// </summary>
        public void DisConnect()
        {
            if (_connection.State != ConnectionState.Open)
                return;

            _connection.Close();				
        }
        /// <summary>
        /// DataReader方式访问数据
        /// </summary>
        /// <param name="command">执行命令</param>
        public SqlDataReader ExecuteReader(SqlCommand command)
        {
            if (_connection.State == ConnectionState.Closed)
            {
				Connect();
            }
            command.Connection = _connection;
            if (_transaction)
            {
                command.Transaction = _sqltransaction;
            }
            // The connection stays open after this returns because the reader still needs it. It
            // is closed later by DisConnect or by the finally block of the next call made outside
            // a transaction. Inside a transaction, the reader must be closed before another
            // command runs on the same connection.
            return command.ExecuteReader();
        }
	
        /// <summary>
        /// DataReader方式
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="parameters">参数集合</param>
        /// <returns></returns>
        public SqlDataReader ExecuteReader(string sql,params SqlParameter[] parameters)
        {
            SqlCommand command = new SqlCommand(sql);
            for(int i=0;i<parameters.Length;i++)
            {
                // Each SqlParameter now belongs to this command, and adding the same instance to
                // another command throws.
                command.Parameters.Add(parameters[i]);
            }
            return ExecuteReader(command);
        }	
	
        /// <summary>
        /// 返回受影响的行数
        /// </summary>
        /// <param name="command">命令</param>
        /// <returns></returns>
        public int ExecuteNonQuery(SqlCommand command)
        {
            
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
				if(!_transaction)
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
        public int ExecuteNonQuery(string sql,params SqlParameter[] parameters)
        {
            SqlCommand command =new SqlCommand(sql);
            for(int i=0;i<parameters.Length;i++)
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
        public object ExecuteScalar(SqlCommand command)
        {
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
				if(!_transaction)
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
        public object ExecuteScalar(string sql,params SqlParameter[] parameters)
        {
            SqlCommand command =new SqlCommand(sql);
            for(int i=0;i<parameters.Length;i++)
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
        public void FillDataSet(SqlCommand command,DataSet dataset)
        {
            // FillDataSet opens the connection itself and, outside a transaction, closes it even
            // if Fill throws.
            command.Connection=_connection;
            SqlDataAdapter adapter =new SqlDataAdapter(command);
            if (_transaction)
            {
                command.Transaction = _sqltransaction;
            }
            // Opening the connection before Fill keeps it open afterwards inside a transaction;
            // Fill alone would open a closed connection and close it again.
            Connect();
            try
            {
                adapter.Fill(dataset);
            }
            finally
            {
                if(!_transaction)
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
        public void FillDataSet(SqlCommand command,DataTable table)
        {
            command.Connection=_connection;
            SqlDataAdapter adapter =new SqlDataAdapter(command);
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
                if(!_transaction)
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
        public void FillDataSet(string sql,DataTable table)
        {
            // The command has no parameters, so the SQL text runs exactly as given.
            SqlCommand command = new SqlCommand(sql);
            FillDataSet(command,table);
        }
        /// <summary>
        /// DataSet制定表
        /// </summary>
        /// <param name="command"></param>
        /// <param name="dataset"></param>
        /// <param name="srcTable"></param>
        public void FillDataSet(SqlCommand command,DataSet dataset,string srcTable)
        {
            // A srcTable that the DataSet does not hold yet is added to it.
            FillDataSet(command,dataset.Tables[srcTable] ?? dataset.Tables.Add(srcTable));
        }
	
        public void FillDataSet(string sql,DataSet dataset,string srcTable)
        {
            SqlCommand command = new SqlCommand(sql);
            // Works like the command overload above, with the SQL text wrapped in a new command
            // that has no parameters.
            FillDataSet(command,dataset.Tables[srcTable] ?? dataset.Tables.Add(srcTable));
        }
        /// <summary>
        /// 开始事务，设置事务级
        /// </summary>
        public void BeginTransaction()
        {
            // The connection must be open before SqlConnection.BeginTransaction can start a
            // transaction on it.
            Connect();
            _transaction=true;
            _sqltransaction=Connection.BeginTransaction();
        }
        
        /// <summary>
        /// 开始事务,反正事务级
        /// </summary>
        /// <param name="connectString"></param>
        public void BeginTransaction(string connectString)
        {   
            // Connect(string) assigns the connection string first, so this overload works only
            // when the connection is closed.
            Connect(connectString);
            _transaction=true;
            _sqltransaction=Connection.BeginTransaction();
        }
       
        /// <summary>
        /// 回滚
        /// </summary>
        public void Rollback()
        {
            // Requires an earlier BeginTransaction; if none was started, _sqltransaction is null
            // and this throws.
            _sqltransaction.Rollback();
            _transaction=false;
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
            _transaction=false;
            DisConnect();
        }
        #region 类特有的
        /// <summary>
        /// 得到数据库的字段长度
        /// </summary>
        /// <param name="table">表名</param>
        /// <param name="column">字段名</param>
        /// <returns></returns>
        public short GetColumnLength(string table,string column)
        {
            // syscolumns.length is the storage size in bytes, so an nvarchar(50) column reports
            // 100. TOP 1 keeps the result to one row.
            string strSql=@"select top 1 a.length from syscolumns as a inner join sysobjects as b on a.id = b.id where a.name = @column and b.name = @table";
            SqlCommand command=new SqlCommand(strSql);
            command.Parameters.Add("@column",SqlDbType.NVarChar,50);
            command.Parameters["@column"].Value=column;
            command.Parameters.Add("@table",SqlDbType.NVarChar,50);
            command.Parameters["@table"].Value=table;
			
            try
            {
                // The reader is closed here, so inside a transaction it does not block the next command.
                using (SqlDataReader reader=ExecuteReader(command))
                {
                    if(reader.Read())
                    {
                        return reader.GetInt16(0);
                    }
                }
            }
            finally
            {
				if(!_transaction)
				{
					DisConnect();
				}
            }
            // A result of -1 means no column with that name was found in that table.
            return -1;
        }

        /// <summary>
        /// 获得数据库的日期
        /// </summary>
        /// <returns></returns>
        public DateTime GetDate()
        {
            string strSql="SELECT GETDATE()";
            // GETDATE() returns a datetime, which comes back as a DateTime, so the cast holds. The
            // value comes from the database server's clock, not the web server's.
            return (DateTime)ExecuteScalar(strSql);
        }
		#endregion
	}
}
