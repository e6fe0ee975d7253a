using System;
using MySql.Data.MySqlClient;

namespace RalbeTia
{
    /// <summary>
    /// One MySQL connection, opened by the first command that needs it and closed by Disconnect.
    /// </summary>
    public abstract class MySqlDataBase : DataBase
    {
        protected string _dbIp;
        protected DatabaseAuth _auth;
        protected MySqlConnection connection;
        protected MySqlException mySqlException;

        protected MySqlDataBase(IAddressProvider where, DatabaseAuth auth)
        {
            _dbIp = where.IP();
            _auth = auth;
            Initialize();
        }

        protected override void Initialize()
        {
            connection = new MySqlConnection(new MySqlConnectionStringBuilder
            {
                Server = _dbIp,
                Port = 3306,
                Database = _auth.DbName,
                UserID = _auth.User,
                Password = _auth.Pass,
                CharacterSet = "utf8"
            }.ToString());
        }

        public abstract bool HasCode(string code);

        /// <summary>
        /// A licence with ID 0 when no code matches.
        /// </summary>
        public abstract DBLicense GetLicenseByCode(string code);

        public override ConectionStatus Connect()
        {
            try
            {
                connection.Open();
                return ConectionStatus.eOk;
            }
            catch (MySqlException)
            {
                return ConectionStatus.eFailedToConnect;
            }
        }

        public override bool Disconnect()
        {
            connection.Close();
            return true;
        }

        private MySqlCommand bind(MySqlCommand cmd)
        {
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();
            cmd.Connection = connection;
            return cmd;
        }

        /// <summary>
        /// Returns the number of rows changed; the command's LastInsertedId stays readable.
        /// </summary>
        public int ExecuteNonQuery(MySqlCommand cmd)
        {
            return bind(cmd).ExecuteNonQuery();
        }

        /// <summary>
        /// The caller disposes the reader, which keeps the connection busy until then.
        /// </summary>
        public MySqlDataReader Query(MySqlCommand cmd)
        {
            return bind(cmd).ExecuteReader();
        }

        protected object Scalar(MySqlCommand cmd)
        {
            return bind(cmd).ExecuteScalar();
        }

        /// <summary>
        /// Writes a LOG row; throws when the database can't take it.
        /// </summary>
        public void Log(string message)
        {
            MySqlCommand cmd = new MySqlCommand("INSERT INTO LOG(MESSAGE) VALUES(?MESSAGE)");
            cmd.Parameters.AddWithValue("?MESSAGE", message);
            ExecuteNonQuery(cmd);
        }

        public override void Log(DBEvents dbEvent, string code)
        {
            Log(dbEvent + " " + code);
        }

        /// <summary>
        /// Called from error paths, so a database that can't take the row is not an error again.
        /// </summary>
        public override void Log(Exception ex)
        {
            try
            {
                Log("ERROR " + ex);
            }
            catch (MySqlException)
            {
            }
        }
    }
}
