/*
 * Manages single activation codes in a MySQL codes table: lookup, creation, state changes among
 * Free, Active, Locked and Updated, machine binding (PCID, HostName, HostHash), start dates, and a
 * LOG table. The connection is built lazily from the address provider and DatabaseAuth through the
 * connection property, and all commands share it. Most writers build a parameterized command and
 * hand it to evaluate, which opens the connection if needed, executes and closes it.
 * State-changing methods call log first; log also goes through evaluate, so the log row is written
 * before the change itself. Most errors are shown with MessageBox and turned into statuses, while
 * the query methods rethrow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Library;
using MySql.Data.MySqlClient;
using System.Windows.Forms;
namespace RalbeTia
{
    public class BrametixMySQL:DataBase
    {
        /// <summary>
        /// Read once from the provider at construction; the connection string uses this stored
        /// value.
        /// </summary>
        string _dbIp;
        DatabaseAuth _auth;
        /// <summary>
        /// Null until the connection property or Initialize first creates it.
        /// </summary>
        protected MySqlConnection _connection;
        public BrametixMySQL(IAddressProvider where,DatabaseAuth auth)
        {
            _dbIp=where.IP();
            _auth = auth;
        }

        /// <summary>
        /// Overridable hooks read by Initialize, so a subclass can change server, schema or
        /// credentials without touching how the connection string is built.
        /// </summary>
        protected virtual string DBAdress()
        {
            return _dbIp;
        }
        /// <summary>
        /// Builds an unopened connection on the fixed MySQL port 3306 with utf8.
        /// ConvertZeroDateTime makes zero dates come back as DateTime.MinValue instead of failing
        /// the read. Each call replaces _connection; GetAllCodes calls this on every run.
        /// </summary>
        protected override void Initialize()
        {
            MySqlConnectionStringBuilder conn_string = new MySqlConnectionStringBuilder();
            conn_string.Server = DBAdress();
            conn_string.Port = 3306;
            conn_string.Database = DataBase();
            conn_string.UserID = UserID();
            conn_string.Password = Password();
            conn_string.CharacterSet = "utf8";
            conn_string.ConvertZeroDateTime = true;
            _connection = new MySqlConnection(conn_string.ToString());

        }

        /// <summary>
        /// Every query and command in this class goes through this getter, so the first use creates
        /// the connection.
        /// </summary>
        protected  MySqlConnection connection
        {
            get
            {
                if (_connection == null) Initialize();
                return _connection;
            }
        }
        protected virtual string DataBase()
        {
            return _auth.DbName;
        }

        protected virtual string UserID()
        {
            return _auth.User;
        }
        protected virtual string Password()
        {
            return _auth.Pass;
        }
        /// <summary>
        /// Maps the MySQL error to a status, where number 0 is a general connect failure. The raw
        /// message is shown first in every case.
        /// </summary>
        public override ConectionStatus Connect()
        {
            try
            {
                connection.Open();
                return ConectionStatus.eOk;

            }
            catch (MySqlException ex)
            {
                MessageBox.Show(ex.Message);
                switch ((MySqlErrorCode)ex.Number)
                {
                    case 0:
                        MessageBox.Show("Cannot connect to server.  Contact administrator");
                        return ConectionStatus.eFailedToConnect;
                    case MySqlErrorCode.UnableToConnectToHost:
                        return ConectionStatus.eServerNotRuning;
                    case MySqlErrorCode.DatabaseAccessDenied: return ConectionStatus.eNoPermision;
                    case MySqlErrorCode.AccessDenied: return ConectionStatus.eAutorizationFailed;
                    case MySqlErrorCode.UnknownDatabase: return ConectionStatus.eNoSuchDataBase;
                    default:
                        // Codes not mapped above are also printed to the console before becoming
                        // eUnexpectedError.
                        Console.WriteLine(ex.Message);
                        return ConectionStatus.eUnexpectedError;
                }
            }
        }
        /// <summary>
        /// Returns false, after showing the message, when closing raises a MySqlException.
        /// </summary>
        public override bool Disconnect()
        {
            try
            {
                connection.Close();
                return true;
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns null when the query throws a MySqlException, an empty DBRecord when no row
        /// matches, and a filled record from the first matching row otherwise. The connection is
        /// closed in every case.
        /// </summary>
        public DBRecord AskForCode(string code)
        {
            DBRecord dbr = null;
            try
            {
                if (connection.State != System.Data.ConnectionState.Open) connection.Open();
                MySqlCommand cmd = new MySqlCommand("SELECT * FROM CODES WHERE Code=?Code", connection);
                cmd.Parameters.AddWithValue("?Code", code);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.HasRows)
                    {
                        dbr = new DBRecord();
                    }
                    else if(reader.Read())
                    {
                        string cod = reader["Code"].ToString();
                        string pcid=reader["PCID"].ToString();
                        string state = reader["State"].ToString();
                        string previousLIC = reader["PreviousLic"].ToString();
                        string host = reader["HostName"].ToString();
                        string hosthash = reader["HostHash"].ToString();
                        DateTime dt = readStartDate(reader);

                        dbr = new DBRecord(cod, state, pcid, dt, previousLIC,host,hosthash);
                        dbr.Host = host; dbr.HostHash = hosthash;
                    }
                    
                }
                
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(ex.Message);
               
            }finally
            {
                connection.Close();
            }
            return dbr;
            
        }

        /// <summary>
        /// A NULL or unreadable Start_Date becomes default(DateTime), 0001-01-01, which callers
        /// treat as no date.
        /// </summary>
        private DateTime readStartDate(MySqlDataReader reader)
        {
            try
            {
                return reader.GetDateTime("Start_Date");
            }catch(Exception)
            {
                return new DateTime();
            }
        }

        /// <summary>
        /// Binds the code to PCID and marks it Active. Start_Date is written only when the current
        /// record says it was never activated, so activating again on another PC keeps the original
        /// start date.
        /// </summary>
        public Activate.DBOperationStatus Activate(string code, string PCID)
        {
            DBRecord dbr = AskForCode(code);

            bool firstActivation = !dbr.HaveBeenActivatedBefore();
            // The optional Start_Date clause and its parameter below depend on the same flag, so
            // the SQL and the parameter list stay in step.
            string sql = "UPDATE `codes`  SET `PCID` = ?PCID,`State` = 'Active'";
            if(firstActivation)
                sql+=",`Start_Date` = ?Start_Date";
            sql+=" WHERE `codes`.`Code` = ?Code";

            MySqlCommand cmd = new MySqlCommand(sql, connection);
            cmd.Parameters.AddWithValue("?PCID", PCID);
            if (firstActivation)
                cmd.Parameters.AddWithValue("?Start_Date", new TimeStamp(DateTime.UtcNow).ToString());
            cmd.Parameters.AddWithValue("?Code", code);
            // log runs its own evaluate, which closes the connection; evaluate below reopens it
            // for the update.
            log("activate", code);
            return evaluate(cmd);
        }

        

        /// <summary>
        /// Frees the code and clears its machine binding. Start_Date and PreviousLic are kept.
        /// Return runs the same statement and differs only in the log text.
        /// </summary>
        public Activate.DBOperationStatus Reset(string code)
        {
            MySqlCommand cmd = new MySqlCommand("UPDATE `codes` SET `PCID` = '', `State` = 'Free', `HostName` = '', `HostHash` = '' WHERE `codes`.`Code` = ?Code", connection);
            cmd.Parameters.AddWithValue("?Code", code);
            log("reset", code);
            return evaluate(cmd);
        }

        /// <summary>
        /// Changes only State; PCID and host values stay as they were.
        /// </summary>
        public Activate.DBOperationStatus Lock(string code)
        {
            
            MySqlCommand cmd = new MySqlCommand("UPDATE `codes` SET `State` = 'Locked' WHERE `codes`.`Code` = ?Code", connection);
            cmd.Parameters.AddWithValue("?Code", code);
            log("return", code);
            return evaluate(cmd);

        }

        public Activate.DBOperationStatus Return(string code)
        {
                MySqlCommand cmd = new MySqlCommand("UPDATE `codes` SET `PCID` = '', `State` = 'Free', `HostName` = '', `HostHash` = '' WHERE `codes`.`Code` = ?Code", connection);
                cmd.Parameters.AddWithValue("?Code", code);
                log("return", code);
                return evaluate(cmd);

        }
        /// <summary>
        /// Clears the machine binding but leaves State alone, so an Updated code stays Updated.
        /// </summary>
        public Activate.DBOperationStatus ReturnUpdated(string code)
        {
           
                MySqlCommand cmd = new MySqlCommand("UPDATE `codes` SET `PCID` = '' , `HostName` = '', `HostHash` = '' WHERE `codes`.`Code` = ?Code", connection);
                cmd.Parameters.AddWithValue("?Code", code);
                log("return updated code", code);
                return evaluate(cmd);
            
        }

        /// <summary>
        /// A failed query (null) and a no-row result (uninitialized record) both count as absent.
        /// Only an initialized record counts as present.
        /// </summary>
        private bool checkIfTheCodeIsAlreadyInDB(string code)
        {
            DBRecord record = AskForCode(code);
            if (record == null) return false;
            if (record.IsInitialized()) return true;
            return false;
        }

        /// <summary>
        /// Adds a Free code with no start date and empty binding fields. An existing code returns
        /// eNotUnique before anything is logged or written.
        /// </summary>
        public Activate.DBOperationStatus Insert(string code)
        {
            if (checkIfTheCodeIsAlreadyInDB(code))
                return RalbeTia.Activate.DBOperationStatus.eNotUnique;

            MySqlCommand cmd = new MySqlCommand();

            cmd.Connection = connection;
            cmd.CommandText = "INSERT INTO CODES (Code, State, Start_Date, PreviousLic, PCID, HostName, HostHash) VALUES(?Code,?State,?Start_Date,?PreviousLic,?PCID,?HostName,?HostHash)";

            cmd.Parameters.Add("?Code", MySqlDbType.VarChar).Value = code;
            cmd.Parameters.Add("?State", MySqlDbType.VarChar).Value =  "Free"; 
            // A null value is sent as SQL NULL, which readStartDate maps to default(DateTime) and
            // GetActivation's IS NOT NULL filter excludes.
            cmd.Parameters.Add("?Start_Date", MySqlDbType.DateTime).Value = null;
            cmd.Parameters.Add("?PreviousLic", MySqlDbType.VarChar).Value = "";
            cmd.Parameters.Add("?PCID", MySqlDbType.VarChar).Value = "";
            cmd.Parameters.Add("?HostName", MySqlDbType.VarChar).Value = "";
            cmd.Parameters.Add("?HostHash", MySqlDbType.VarChar).Value = "";
            log("create: ", code);
            return evaluate(cmd);
        }

        /// <summary>
        /// Returns eOK whenever execution does not throw, whatever the number of affected rows, so
        /// an update matching no code still reports eOK. Every MySqlException, whatever its error
        /// number, is shown and mapped to eNotUnique. Other exception types propagate.
        /// </summary>
        private Activate.DBOperationStatus evaluate(MySqlCommand cmd)
        {
            try
            {
                if (connection.State != System.Data.ConnectionState.Open)
                    connection.Open();
                cmd.ExecuteNonQuery();
                connection.Close();
                return RalbeTia.Activate.DBOperationStatus.eOK;
            }
            catch (MySqlException ex)
            {
                MessageBox.Show("MySqlException: " +  cmd.ToString());
                MessageBox.Show(ex.Message + cmd.ToString());
                return RalbeTia.Activate.DBOperationStatus.eNotUnique;
            }
        }


        /// <summary>
        /// Writes the operation text into LOG.MESSAGE through evaluate. Most callers discard the
        /// returned status.
        /// </summary>
        public Activate.DBOperationStatus log(string operation, string code)
        {

            MySqlCommand cmd = new MySqlCommand();

            cmd.Connection = connection;
            cmd.CommandText = "INSERT INTO LOG(MESSAGE) VALUES(?MESSAGE)";

            cmd.Parameters.Add("?MESSAGE", MySqlDbType.VarChar).Value = operation;

            return evaluate(cmd);
        }

        /// <summary>
        /// Overwrites Start_Date unconditionally, unlike Activate, which sets it only on first
        /// activation.
        /// </summary>
        public Activate.DBOperationStatus SetActivationDate(string code, DateTime date)
        {
            MySqlCommand cmd = new MySqlCommand("UPDATE `codes` SET `Start_Date` = ?Start_Date WHERE `codes`.`Code` = ?Code", connection);
            cmd.Parameters.AddWithValue("?Start_Date", new TimeStamp(date).ToString());
            cmd.Parameters.AddWithValue("?Code", code);
            log("SetStartDate", code);
            return evaluate(cmd);
        }

        /// <summary>
        /// Records oldCode as the predecessor of code. GetAllLicences later reports such rows
        /// through AddUpdate.
        /// </summary>
        internal Activate.DBOperationStatus SaveUpdate(string code, string oldCode)
        {
            MySqlCommand cmd = new MySqlCommand("UPDATE `codes` SET `PreviousLic` = ?PreviousLic WHERE `codes`.`Code` = ?Code", connection);
            cmd.Parameters.AddWithValue("?PreviousLic", oldCode);
            cmd.Parameters.AddWithValue("?Code", code);
            return evaluate(cmd);
        }

        internal Activate.DBOperationStatus MarkAsUpdated(string code)
        {
            MySqlCommand cmd = new MySqlCommand("UPDATE `codes` SET `State` = 'Updated' WHERE `codes`.`Code` = ?Code", connection);
            cmd.Parameters.AddWithValue("?Code", code);
            log("update", code);
            return evaluate(cmd);
        }

        /// <summary>
        /// The status from evaluate is discarded, so failures show only through the message box.
        /// </summary>
        internal void SetHostMasked(string code, string hostName)
        {
            MySqlCommand cmd = new MySqlCommand("UPDATE `codes` SET `HostName` = ?HostName WHERE `codes`.`Code` = ?Code", connection);
            cmd.Parameters.AddWithValue("?HostName", hostName);
            cmd.Parameters.AddWithValue("?Code", code);
            log("SethostName host: "+hostName, code);
            evaluate(cmd);
        }
        internal void SetHostHash(string code, string hostHash)
        {
            MySqlCommand cmd = new MySqlCommand("UPDATE `codes` SET `HostHash` = ?HostHash WHERE `codes`.`Code` = ?Code", connection);
            cmd.Parameters.AddWithValue("?HostHash", hostHash);
            cmd.Parameters.AddWithValue("?Code", code);
            log("SethostName hosthash: "+hostHash, code);
            evaluate(cmd);
        }

        /// <summary>
        /// Matches rows whose PreviousLic equals code, not the row of code itself. If row B has
        /// PreviousLic A, calling this with "A" blanks B's PreviousLic.
        /// </summary>
        internal void ClearPreviousLices(string code)
        {
            MySqlCommand cmd = new MySqlCommand("UPDATE `codes` SET `PreviousLic` = '' WHERE `codes`.`PreviousLic` = ?Code", connection);
            cmd.Parameters.AddWithValue("?Code", code);
            log("ClearPreviousLices", code);
            evaluate(cmd);
        }

        /// <summary>
        /// Substring search: the pattern is wrapped in %, so "AB" matches "XABY". Any % or _ inside
        /// pattern keeps its LIKE wildcard meaning. MySqlExceptions are shown and then rethrown,
        /// and the connection is closed in finally.
        /// </summary>
        internal List<DBRecord> FindTheCode(string pattern)
        {
            List< DBRecord> list = new List<DBRecord>();
            try
            {
                if (connection.State != System.Data.ConnectionState.Open) connection.Open();
                MySqlCommand cmd = new MySqlCommand("SELECT * FROM codes WHERE `codes`.`Code` LIKE ?Pattern", connection);
                cmd.Parameters.AddWithValue("?Pattern", "%" + pattern + "%");
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string cod = reader["Code"].ToString();
                        string pcid = reader["PCID"].ToString();
                        string state = reader["State"].ToString();
                        string previousLIC = reader["PreviousLic"].ToString();
                        string host = reader["HostName"].ToString();
                        string hosthash = reader["HostHash"].ToString();
                        DateTime dt;
                        // Column ordinal 3 of SELECT * is tested for NULL before Start_Date is
                        // read by name. The two agree only while Start_Date is the fourth column
                        // of codes.
                        if (reader.IsDBNull(3)) dt = new DateTime();
                        else dt = reader.GetDateTime("Start_Date");

                        // Host and HostHash go in as empty strings here and are assigned through
                        // the properties just below.
                        DBRecord record = new DBRecord(cod, state, pcid, dt, previousLIC,"","");
                        record.Host = host;
                        record.HostHash = hosthash;
                        list.Add(record);
                    }

                }

                return list;

            }
            catch (MySqlException ex)
            {
                MessageBox.Show(ex.Message);
                throw ex;

            }
            finally
            {
                connection.Close();
            }

        }

        /// <summary>
        /// The event enum's name becomes the log message text.
        /// </summary>
        public override void Log(DBEvents dbEvent, string code)
        {
            log(dbEvent.ToString(), code);
        }

        public override void Log(Exception ex)
        {
            // The exception's full text goes in as the code argument under the message ERROR.
            log("ERROR", ex.ToString());
        }

        public override void Log(Activate.OperationRequest lic)
        {
            log(lic.ToString(), lic.code.ToString());
        }

        /// <summary>
        /// Returns the Code value of every row. It recreates the connection object first and calls
        /// Disconnect in finally.
        /// </summary>
        public List<string> GetAllCodes()
        {
            try
            {
                Initialize();
                if (connection.State != System.Data.ConnectionState.Open) 
                    connection.Open();
                List<string> qresult = new List<string>();
                using (var reader = new MySqlCommand("SELECT * FROM codes", connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string cod = reader["Code"].ToString();
                        qresult.Add( cod);
                        
                    }

                }
                return qresult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                Disconnect();
            }
            
        }

        /// <summary>
        /// Rows without a PreviousLic are added as plain codes. Rows with one are added as an
        /// update pair of the new code and its predecessor.
        /// </summary>
        public v2019.License_DTOs GetAllLicences()
        {
            try
            {
                v2019.License_DTOs qresult = new v2019.License_DTOs();
                MySqlCommand cmd = new MySqlCommand("SELECT * FROM codes");
                
                using (var reader = ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        string cod = reader["Code"].ToString();
                        string previousLic = reader["PreviousLic"].ToString();
                        if(string.IsNullOrEmpty(previousLic))
                            qresult.Add(cod);
                        else
                            qresult.AddUpdate(cod, previousLic);
                    }
                }
                return qresult;
               
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
        }

        /// <summary>
        /// Returns the first row, in reader order, whose Code contains code and that has a
        /// Start_Date. Returns null when no row matches. Because the match is a substring, "AB" can
        /// return the row for "XABY". action is always ACTIVATED.
        /// </summary>
        internal Activation_DTO? GetActivation(string code)
        {
            try
            {
                MySqlCommand cmd = new MySqlCommand(@"SELECT * FROM codes WHERE  `codes`.`Code` LIKE ?Code AND  Start_Date IS NOT NULL");
                cmd.Parameters.AddWithValue("?Code", "%" + code + "%");
                using (var reader = ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        return new Activation_DTO()
                        {
                            code = reader["Code"].ToString(),
                            action = DBEvents.ACTIVATED,
                            PCID = reader["PCID"].ToString(),
                            TimeStamp = readStartDate(reader),
                            HostHash = reader["HostHash"].ToString(),
                            HostName = reader["HostName"].ToString()
                        };
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Attaches the shared connection and opens it if needed. The caller disposes the reader,
        /// and the connection stays open afterwards.
        /// </summary>
        MySqlDataReader ExecuteReader(MySqlCommand cmd)
        {
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();
            cmd.Connection = connection;
            return cmd.ExecuteReader();
        }
    }

    class TestDB:BrametixMySQL
    {
        public TestDB() : base(new StaticAddress("127.0.0.1"), DatabaseAuth.DB2019())
        {
            Initialize();
        }
    }
}
