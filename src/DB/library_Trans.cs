/*
 * Wraps one database connection, either OleDb when the platform is "acc" or SqlClient when it is
 * "sql", so that several write commands can run inside a single transaction. The constructor reads
 * the connection string and platform from library_db, opens the connection at once and binds one
 * reusable command to it. Callers are expected to call BeginTransaction, then any number of
 * Execute calls, then Commit or Rollback, and finally CloseConnection or Dispose. Every method
 * switches on the same platform string and casts the object-typed fields to that provider's
 * classes.
 */
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Library.Core.DB
{
    public class library_Trans
    {
        //	@   Declaration
        object _connection;
        object _dbcommand;
        /// <summary>
        /// Only one of the two transaction fields is ever assigned, by BeginTransaction, according
        /// to the platform; both stay null until that call.
        /// </summary>
        object _oledbTrans;
        object _sqlTrans;
        string _connstr;
        /// <summary>
        /// Only "acc" and "sql" select a branch; with any other value every switch skips, nothing
        /// is opened and each Execute returns 0.
        /// </summary>
        string _dbplatform;

        public void GetConnection()
        {
            // Copied once, when the constructor runs, so later changes to library_db do not affect
            // an instance already built.
            _connstr = library_db._connString;
            _dbplatform = library_db.db_platform;
        }

        //	@   建構子
        public library_Trans()
        {
            // Must run before the switch, because the switch reads _dbplatform, which is still
            // null until this call sets it.
            GetConnection();
            switch (_dbplatform)
            {
                case "acc":
                    // The connection is opened right here, so each new instance holds an open
                    // connection until CloseConnection or Dispose is called.
                    _connection = new System.Data.OleDb.OleDbConnection(_connstr);
                    ((System.Data.OleDb.OleDbConnection)_connection).Open();

                    // A single command object is reused by every Execute call; it is bound to the
                    // connection here and to the transaction later in BeginTransaction.
                    _dbcommand = new System.Data.OleDb.OleDbCommand();
                    ((System.Data.OleDb.OleDbCommand)_dbcommand).Connection = (System.Data.OleDb.OleDbConnection)_connection;
                    break;
                case "sql":
                    _connection = new System.Data.SqlClient.SqlConnection(_connstr);
                    ((System.Data.SqlClient.SqlConnection)_connection).Open();

                    _dbcommand = new System.Data.SqlClient.SqlCommand();
                    ((System.Data.SqlClient.SqlCommand)_dbcommand).Connection = (System.Data.SqlClient.SqlConnection)_connection;
                    break;
            }
        }


        /// <summary>
        /// 交易開始
        /// </summary>
        public void BeginTransaction()
        {
            switch (_dbplatform)
            {
                case "acc":
                    // Setting the transaction on the shared command puts every later Execute
                    // inside it; Execute calls made before this one run without a transaction.
                    _oledbTrans = ((System.Data.OleDb.OleDbConnection)_connection).BeginTransaction();
                    ((System.Data.OleDb.OleDbCommand)_dbcommand).Transaction = (System.Data.OleDb.OleDbTransaction)_oledbTrans;
                    break;
                case "sql":
                    _sqlTrans = ((System.Data.SqlClient.SqlConnection)_connection).BeginTransaction();
                    ((System.Data.SqlClient.SqlCommand)_dbcommand).Transaction = (System.Data.SqlClient.SqlTransaction)_sqlTrans;
                    break;
            }
        }

        #region  查詢動作

        /// <summary>
        /// 無參數的查詢指令
        /// </summary>
        /// <param name="storedProcedure"> 查詢指令 </param>
        /// <returns> 異動了幾筆資料 </returns>
        public int Execute(string storedProcedure)
        {
            // Stays 0 when the platform matches neither case, so a 0 result can also mean that
            // nothing ran.
            int ret = 0;

            switch (_dbplatform)
            {
                // Parameters are cleared first because the command is shared, so parameters from a
                // previous call would otherwise be sent again.
                case "acc":
                    ((System.Data.OleDb.OleDbCommand)_dbcommand).Parameters.Clear();

                    ((System.Data.OleDb.OleDbCommand)_dbcommand).CommandType = System.Data.CommandType.Text;
                    ((System.Data.OleDb.OleDbCommand)_dbcommand).CommandText = storedProcedure;

                    // For "acc" the string is run as SQL text; ExecuteNonQuery returns the number
                    // of rows affected.
                    ret = ((System.Data.OleDb.OleDbCommand)_dbcommand).ExecuteNonQuery();
                    break;
                case "sql":
                    ((System.Data.SqlClient.SqlCommand)_dbcommand).Parameters.Clear();

                    ((System.Data.SqlClient.SqlCommand)_dbcommand).CommandType = System.Data.CommandType.StoredProcedure;
                    ((System.Data.SqlClient.SqlCommand)_dbcommand).CommandText = storedProcedure;

                    // For "sql" the same string is treated as a stored procedure name rather than
                    // as SQL text.
                    ret = ((System.Data.SqlClient.SqlCommand)_dbcommand).ExecuteNonQuery();
                    break;
            }
            return ret;
        }

        /// <summary>
        /// 含一項查詢參數的查詢指令
        /// </summary>
        /// <param name="storedProcedure"> 查詢指令 </param>
        /// <param name="param"> 參數 </param>
        /// <returns> 異動了幾筆資料 </returns>
        public int Execute(string storedProcedure, Parameter.library_Parameter param)
        {
            int ret = 0;

            switch (_dbplatform)
            {
                case "acc":
                    ((System.Data.OleDb.OleDbCommand)_dbcommand).Parameters.Clear();

                    ((System.Data.OleDb.OleDbCommand)_dbcommand).CommandType = System.Data.CommandType.Text;
                    ((System.Data.OleDb.OleDbCommand)_dbcommand).CommandText = storedProcedure;

                    // The OleDb type comes from Get_DB_Type applied to the value's string form, so
                    // Value must not be null or ToString throws.
                    System.Data.OleDb.OleDbParameter dbParam = new System.Data.OleDb.OleDbParameter(param.ParameterName, library_db.Get_DB_Type(param.Value.ToString()));
                    dbParam.Value = param.Value;
                    ((System.Data.OleDb.OleDbCommand)_dbcommand).Parameters.Add(dbParam);

                    ret = ((System.Data.OleDb.OleDbCommand)_dbcommand).ExecuteNonQuery();
                    break;
                case "sql":
                    ((System.Data.SqlClient.SqlCommand)_dbcommand).Parameters.Clear();

                    ((System.Data.SqlClient.SqlCommand)_dbcommand).CommandType = System.Data.CommandType.StoredProcedure;
                    ((System.Data.SqlClient.SqlCommand)_dbcommand).CommandText = storedProcedure;

                    // The NText flag builds an explicitly typed parameter; otherwise SqlClient
                    // infers the type from the value.
                    if (param.NText)
                    {
                        System.Data.SqlClient.SqlParameter sqlParam = new System.Data.SqlClient.SqlParameter();
                        sqlParam.ParameterName = param.ParameterName;
                        sqlParam.SqlDbType = System.Data.SqlDbType.NText;
                        // 1073741823 is 2^30 − 1, the largest character length an ntext value can
                        // hold.
                        sqlParam.Size = 1073741823;
                        // The value is sent as its string form, so a non-string value is converted
                        // with ToString before it is bound.
                        sqlParam.Value = param.Value.ToString();
                        ((System.Data.SqlClient.SqlCommand)_dbcommand).Parameters.Add(sqlParam);
                    }
                    else
                        ((System.Data.SqlClient.SqlCommand)_dbcommand).Parameters.Add(new System.Data.SqlClient.SqlParameter(param.ParameterName, param.Value));

                    ret = ((System.Data.SqlClient.SqlCommand)_dbcommand).ExecuteNonQuery();
                    break;
            }
            return ret;
        }

        /// <summary>
        /// 含一項以上查詢參數的查詢指令
        /// </summary>
        /// <param name="storedProcedure"> 查詢指令 </param>
        /// <param name="param"> 參數陣列 </param>
        /// <returns> 異動了幾筆資料 </returns>
        public int Execute(string storedProcedure, Parameter.library_Parameter[] param)
        {
            int ret = 0;

            switch (_dbplatform)
            {
                case "acc":
                    ((System.Data.OleDb.OleDbCommand)_dbcommand).Parameters.Clear();

                    ((System.Data.OleDb.OleDbCommand)_dbcommand).CommandType = System.Data.CommandType.Text;
                    ((System.Data.OleDb.OleDbCommand)_dbcommand).CommandText = storedProcedure;

                    // An OleDb text command binds parameters by position, not by name, so the
                    // array order must match the placeholders in the SQL.
                    for (int i = 0; i < param.Length; i++)
                    {
                        System.Data.OleDb.OleDbParameter dbParam = new System.Data.OleDb.OleDbParameter(param[i].ParameterName, library_db.Get_DB_Type(param[i].Value.ToString()));
                        dbParam.Value = param[i].Value;
                        ((System.Data.OleDb.OleDbCommand)_dbcommand).Parameters.Add(dbParam);
                    }
                    ret = ((System.Data.OleDb.OleDbCommand)_dbcommand).ExecuteNonQuery();
                    break;
                case "sql":
                    ((System.Data.SqlClient.SqlCommand)_dbcommand).Parameters.Clear();

                    ((System.Data.SqlClient.SqlCommand)_dbcommand).CommandType = System.Data.CommandType.StoredProcedure;
                    ((System.Data.SqlClient.SqlCommand)_dbcommand).CommandText = storedProcedure;
                    // With an empty array no parameters are added and the procedure runs with
                    // none.
                    for (int i = 0; i < param.Length; i++)
                    {
                        if (param[i].NText)
                        {
                            System.Data.SqlClient.SqlParameter sqlParam = new System.Data.SqlClient.SqlParameter();
                            sqlParam.ParameterName = param[i].ParameterName;
                            sqlParam.SqlDbType = System.Data.SqlDbType.NText;
                            sqlParam.Size = 1073741823;
                            sqlParam.Value = param[i].Value.ToString();
                            ((System.Data.SqlClient.SqlCommand)_dbcommand).Parameters.Add(sqlParam);
                        }
                        else
                            ((System.Data.SqlClient.SqlCommand)_dbcommand).Parameters.Add(new System.Data.SqlClient.SqlParameter(param[i].ParameterName, param[i].Value));
                    }

                    ret = ((System.Data.SqlClient.SqlCommand)_dbcommand).ExecuteNonQuery();
                    break;
            }
            return ret;
        }

        #endregion

        #region  交易動作
        /// <summary>
        /// 交易提交
        /// </summary>
        public void Commit()
        {
            // Requires BeginTransaction first; before that the transaction field is null and
            // calling Commit on it throws.
            switch (_dbplatform)
            {
                case "acc":
                    ((System.Data.OleDb.OleDbTransaction)_oledbTrans).Commit();
                    break;
                case "sql":
                    ((System.Data.SqlClient.SqlTransaction)_sqlTrans).Commit();
                    break;
            }
        }

        /// <summary>
        /// 交易復原
        /// </summary>
        public void Rollback()
        {
            // Has the same precondition as Commit; a transaction that has already been committed
            // cannot be rolled back.
            switch (_dbplatform)
            {
                case "acc":
                    ((System.Data.OleDb.OleDbTransaction)_oledbTrans).Rollback();
                    break;
                case "sql":
                    ((System.Data.SqlClient.SqlTransaction)_sqlTrans).Rollback();
                    break;
            }
        }
        #endregion

        #region  資源釋放
        /// <summary>
        /// 關閉連線
        /// </summary>
        public void CloseConnection()
        {
            // Closes only the connection; the command and transaction objects stay referenced
            // until Dispose.
            switch (_dbplatform)
            {
                case "acc":
                    ((System.Data.OleDb.OleDbConnection)_connection).Close();
                    break;
                case "sql":
                    ((System.Data.SqlClient.SqlConnection)_connection).Close();
                    break;
            }
        }

        /// <summary>
        /// 釋放資源
        /// </summary>
        public void Dispose()
        {
            // Disposes the command before the connection it uses; the transaction field is not
            // disposed here.
            switch (_dbplatform)
            {
                case "acc":
                    ((System.Data.OleDb.OleDbCommand)_dbcommand).Dispose();
                    ((System.Data.OleDb.OleDbConnection)_connection).Dispose();
                    break;
                case "sql":
                    ((System.Data.SqlClient.SqlCommand)_dbcommand).Dispose();
                    ((System.Data.SqlClient.SqlConnection)_connection).Dispose();
                    break;
            }
        }
        #endregion

    }
}
