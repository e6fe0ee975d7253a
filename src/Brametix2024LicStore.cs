/*
 * Serves license check, activate and return requests against a MySQL database, keyed by a license
 * code. Evaluate sends each request to Check, Activate or Return by its runtime type. Each of
 * these loads the license with fresh total and active counts, and decides from those counts, the
 * ACTIVATION_STATES counter row and the activation log. It then rewrites the counter, writes log
 * entries and disconnects in a finally block. Most failures are caught and put into the response's
 * es field.
 */
using RalbeTia.Activate;
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace RalbeTia
{
    /// <summary>
    /// License store on top of the MySQL base class. Every request reloads its license, so no
    /// license state is kept between calls.
    /// </summary>
    public class Brametix2024LicStore : BrametixMySQL2024, LicenseStore
    {
        public Brametix2024LicStore(IAddressProvider where, DatabaseAuth auth) : base(where, auth)
        {


        }

        /// <summary>
        /// Returns the server IP and database name, for example "IP: &lt;ip&gt;,  DB:
        /// &lt;name&gt;".
        /// </summary>
        public override string ToString()
        {
            return "IP: " + _dbIp + ",  DB:" + _auth.DbName;
        }

        /// <summary>
        /// Checks run in a fixed order. An invalid license gets status OK with state Invalid, and a
        /// license at its limit gets CanNotActivate with Occupied. Only after both checks does
        /// evaluate write anything. A MySqlException is stored in mySqlException, logged, and
        /// returned as DBFailure with the exception in es. Disconnect runs on every exit path.
        /// </summary>
        public ActivationResponse Activate(ActivationRequest request)
        {
            try
            {
                DBLicense lic = getLicenseByCode(request.code.ToString());

                if (!lic.IsValid())
                {
                    return new ActivationResponse(DBOperationStatus.OK, States.Invalid);
                }

                if (!canActivateNext(lic))
                {
                    return new ActivationResponse(DBOperationStatus.CanNotActivate, States.Occupied);
                }

                return evaluate(lic, request);
            }
            catch (MySqlException mqe)
            {
                mySqlException = mqe;
                Log(mqe);
                ActivationResponse _response = new ActivationResponse(DBOperationStatus.OK, States.DBFailure);
                _response.es = mqe;
                return _response;
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// The activation limit is the ceiling of 1.5 times the total. Total 4 gives 6, so
        /// activations 0 to 5 may add one more. Total 3 gives ceiling(4.5) = 5, and total 0 gives
        /// 0, which never allows an activation.
        /// </summary>
        private bool canActivateNext(DBLicense lic)
        {
            return lic.ActiveLicences < Convert.ToUInt32(Math.Ceiling(lic.TotalLicences * 1.5));
        }

        /// <summary>
        /// Raises the counter and writes an "ACTIVATE" log entry for the DTO. It does no validity
        /// or capacity check and always reports Occupied.
        /// </summary>
        public ActivationResponse Activate(Activation_DTO dto)
        {
            DBLicense _license = getLicenseByCode(dto.code);
            addActivation(_license);

            addActivationLog("ACTIVATE",dto);

            return new ActivationResponse(DBOperationStatus.OK, States.Occupied);
        }

        /// <summary>
        /// Takes the license from the base lookup, then replaces both counts with separate reads.
        /// addActivation and doReturn compute the new counter from these counts.
        /// </summary>
        private DBLicense getLicenseByCode(string code)
        {

            DBLicense lic = GetLicenseByCode(code);

            lic.TotalLicences = readTotalLicense(lic.ID);
            lic.ActiveLicences = readActiveLicense(lic.ID);

            return lic;
        }

        /// <summary>
        /// First raises the counter and logs the request and an ACTIVATED event, then reads the
        /// timestamp. A null first activation is reported as SomethingFailed with DBFailure. Any
        /// exception here becomes a SomethingFailed response instead of reaching Activate's
        /// MySqlException handler.
        /// </summary>
        private ActivationResponse evaluate(DBLicense lic, ActivationRequest request)
        {
            
            
            try
            {
                addActivation(lic);

                Log(request);

                Log(DBEvents.ACTIVATED, request.code.ToString());

                DateTime? timeStamp = readFirstActivation(lic);

                if( timeStamp == null)
                    return new ActivationResponse(DBOperationStatus.SomethingFailed, States.DBFailure);

                // The free count is read after the increment, so it already excludes the slot just
                // taken. The state is Free only if another slot is still open.
                uint _free = readFreeLicense(lic.ID);
                States state = States.Occupied;
                if (_free > 0)
                {
                    state = States.Free;
                }


                return new ActivationResponse(state, timeStamp.Value);


            }
            catch (Exception ex)
            {
                ActivationResponse _response = new ActivationResponse(DBOperationStatus.SomethingFailed, States.DBFailure);
                _response.es = ex;
                return _response;
            }
        }

        /// <summary>
        /// A null count from GetActivationsNumber means no ACTIVATION_STATES row exists yet, so one
        /// is inserted with Active = 1. Otherwise the row is set to the ActiveLicences loaded
        /// earlier plus one; for example, 2 becomes 3.
        /// </summary>
        private void addActivation(DBLicense lic)
        {
            uint? activeLicense = GetActivationsNumber(lic.ID);

            MySqlCommand c = new MySqlCommand();

            if (activeLicense == null)
            {
                c.CommandText = "INSERT INTO ACTIVATION_STATES (LICENSE_ID, Active) VALUES(?LICENSE_ID,?Active)";
                (c.Parameters.Add("?LICENSE_ID", MySqlDbType.UInt32)).Value = lic.ID;
                (c.Parameters.Add("?Active", MySqlDbType.UInt32)).Value = 1;
            }
            else
            {
                c.CommandText = "UPDATE `ACTIVATION_STATES` SET `Active` = ?Active WHERE `ACTIVATION_STATES`.`LICENSE_ID` = ?LICENSE_ID";
                (c.Parameters.Add("?Active", MySqlDbType.UInt32)).Value = lic.ActiveLicences + 1;
                (c.Parameters.Add("?LICENSE_ID", MySqlDbType.UInt32)).Value = lic.ID;
            }
            // The INSERT and the UPDATE both run through this one ExecuteNonQuery call.
            ExecuteNonQuery(c);
        }

        /// <summary>
        /// canReturn returns null only when the return should go ahead. Any other response it gives
        /// is passed back unchanged, and the counter stays as it is.
        /// </summary>
        public ReturnResponse Return(ReturnRequest request)
        {
            try
            {
                ReturnResponse response = canReturn(request);

                if(response != null)
                {
                    return response;
                }
                return doReturn(request);

            }
            catch (Exception ex)
            {
                ReturnResponse _response = new ReturnResponse(DBOperationStatus.SomethingFailed);
                _response.es = ex;
                return _response;
            }
            finally
            {
                Disconnect();
            }
        }


        /// <summary>
        /// If there is no state row, a zero count or no log entries, the answer is OK and nothing
        /// changes, because there is no activation to undo.
        /// </summary>
        private ReturnResponse canReturn(ReturnRequest request)
        {
            DBLicense lic = getLicenseByCode(request.code.ToString());
            uint? activeLicense = GetActivationsNumber(lic.ID);

            if ( activeLicense == null)
            {
                return new ReturnResponse(ReturnResponse.ReturnStates.OK);
            }

            if ( activeLicense.Value == 0)
            {
                return new ReturnResponse(ReturnResponse.ReturnStates.OK);
            }

            List<Activation_DTO> activationsLog = ReadAllActivations(lic);
            if(activationsLog == null)
            {
                return new ReturnResponse(ReturnResponse.ReturnStates.OK);
            }


            if (activationsLog.Count == 0)
            {
                return new ReturnResponse(ReturnResponse.ReturnStates.OK);
            }

            Activation_DTO activationDto = new Activation_DTO();

            // Walks the combined log from its last entry to its first and ignores entries for
            // other PCs. The first match for this PC decides. A RETURNED entry means it was
            // already given back, so OK is returned. An ACTIVATED entry is kept for the check
            // below.
            for (int i = (activationsLog.Count - 1); i >= 0; i--)
            {
                Activation_DTO dto = activationsLog[i];
                if (dto.PCID != request.PC)
                {
                    continue;
                }
                if (dto.action == DBEvents.RETURNED)
                {
                    return new ReturnResponse(ReturnResponse.ReturnStates.OK);
                }

                if (dto.action == DBEvents.ACTIVATED)
                {
                    activationDto = dto;
                    break;
                }
            }


            // Null lets Return go on to doReturn. NOT_ACTIVATED means no ACTIVATED entry was found
            // for this PC.
            if (activationDto.IsInitialized())
            {
                return null;
            }

            return new ReturnResponse(ReturnResponse.ReturnStates.NOT_ACTIVATED);

        }

        /// <summary>
        /// Reloads the license and sets the counter to the loaded ActiveLicences minus one; for
        /// example, 3 becomes 2. It then logs the request and a RETURNED event. With no state row
        /// it reports OK and writes nothing.
        /// </summary>
        protected ReturnResponse doReturn(ReturnRequest request)
        {
            DBLicense lic = getLicenseByCode(request.code.ToString());

            try
            {
                uint? activeLicense = GetActivationsNumber(lic.ID);

                if ( activeLicense == null )
                {
                    return new ReturnResponse(DBOperationStatus.OK);
                }


                MySqlCommand c = new MySqlCommand();
                c.CommandText = "UPDATE `ACTIVATION_STATES` SET `Active` = ?Active WHERE `ACTIVATION_STATES`.`LICENSE_ID` = ?LICENSE_ID";
                (c.Parameters.Add("?Active", MySqlDbType.UInt32)).Value = lic.ActiveLicences - 1;
                (c.Parameters.Add("?LICENSE_ID", MySqlDbType.UInt32)).Value = lic.ID;


                ExecuteNonQuery(c);

                Log(request);

                Log(DBEvents.RETURNED, request.code.ToString());

                return new ReturnResponse(ReturnResponse.ReturnStates.OK);
            }
            catch (Exception ex)
            {
                ReturnResponse _response = new ReturnResponse(DBOperationStatus.SomethingFailed);
                _response.es = ex;
                return _response;
            }
        }

        /// <summary>
        /// Dispatches on the request's runtime type. A type other than these three gets a
        /// NullResponse.
        /// </summary>
        public OperationResponse Evaluate(OperationRequest request)
        {
            if (request is CheckRequest) return Check(request as CheckRequest);
            if (request is ActivationRequest) return Activate(request as ActivationRequest);
            if (request is ReturnRequest) return Return(request as ReturnRequest);
            return new NullResponse();
        }

        /// <summary>
        /// The code's own IsValid check runs before any database access. A license ID of 0 after
        /// lookup means no license matched, and both cases give the invalid-code response.
        /// </summary>
        private OperationResponse Check(CheckRequest request)
        {
            if (request.code.IsValid() == false)
            {
                return CheckResponse.InvalidCodeResponse(request.code.ToString());
            }


            try
            {
                DBLicense lic = getLicenseByCode(request.code.ToString());

                if (lic.ID == 0)
                {
                    return CheckResponse.InvalidCodeResponse(request.code.ToString());
                }


                DBStates State = DBStates.UNKNOWN;
                DateTime? timeStamp = null; 


                // The capacity rule depends on the client version. An empty version reports FULL
                // once active reaches total. "2025.1" uses the 1.5 allowance: with total 4 and
                // active 4, the first rule gives FULL and the second gives OK. Any other version
                // leaves the state UNKNOWN.
                if( request.version == "" )
                {
                    if (lic.TotalLicences <= lic.ActiveLicences)
                    {
                        State = DBStates.FULL;
                    }
                    else
                    {
                        State = DBStates.OK;
                    }
                }
                else if ( request.version == "2025.1" )
                {
                    if (canActivateNext(lic) == false)
                    {
                        State = DBStates.FULL;
                    }
                    else
                    {
                        State = DBStates.OK;
                    }

                }            

                // The timestamp stays null when the license has no log entries.
                timeStamp = readFirstActivation(lic);

                return new CheckResponse(request.code.ToString(), DBOperationStatus.OK, State, timeStamp);

            }
            catch (Exception ex)
            {
                return new CheckResponse(request.code.ToString(), ex);
            }
            finally
            {
                Disconnect();
            }
        }



        /// <summary>
        /// Takes the earliest TimeStamp across the logs of all codes belonging to the license, or
        /// null if there are none.
        /// </summary>
        private DateTime? readFirstActivation(DBLicense license)
        {

            List<Activation_DTO> activations = ReadAllActivations(license);

            if (activations.Count == 0)
                return null;

            return activations.OrderBy(a => a.TimeStamp).First().TimeStamp;
        }

        /// <summary>
        /// Returns the CODE column of every CODES row for the license. It returns null rather than
        /// an empty list when the query gives no reader or no rows. The reader is disposed by the
        /// using block.
        /// </summary>
        public List<string> ReadAllCodes(DBLicense license)
        {
            MySqlCommand command = new MySqlCommand("SELECT * FROM CODES WHERE LICENSE_ID=?LICENSE_ID");
            (command.Parameters.Add("?LICENSE_ID", MySqlDbType.UInt32)).Value = license.ID;


            using (MySqlDataReader reader = Query(command))
            {
                if (reader == null)
                {
                    return null;
                }
                if (reader.HasRows == false)
                {
                    return null;
                }
                List<String> codes = new List<string> { };

                while (reader.Read())
                {
                    codes.Add(reader["CODE"].ToString());
                }
                return codes;
            }

        }

        /// <summary>
        /// Joins the log entries of each code in the order ReadAllCodes returns the codes. A code
        /// without log rows adds nothing.
        /// </summary>
        public List<Activation_DTO> ReadAllActivations(DBLicense license)
        {
            List<string> codes = ReadAllCodes(license);

            List<Activation_DTO> activations = new List<Activation_DTO> { };

            foreach (string code in codes)
            {
                List<Activation_DTO> codeActivation = readAllActivations(code);

                if (codeActivation != null)
                {
                    activations.AddRange(codeActivation);
                }
            }

            return activations;
        }

        /// <summary>
        /// Turns each ACTIVATIONS_LOG row for the code into a DTO, parsing its Action text with
        /// eventOf. Returns null when there are no rows.
        /// </summary>
        private List<Activation_DTO> readAllActivations(string code)
        {

            MySqlCommand command = new MySqlCommand("SELECT * FROM ACTIVATIONS_LOG WHERE Code=?Code");
            (command.Parameters.Add("?Code", MySqlDbType.VarChar)).Value = code;


            using (MySqlDataReader reader = Query(command))
            {
                if (reader == null)
                {
                    return null;
                }
                if (reader.HasRows == false)
                {
                    return null;
                }

                List<Activation_DTO> activations = new List<Activation_DTO> { };
                while (reader.Read())
                {
                    Activation_DTO dto = new Activation_DTO();
                    dto.code = code;
                    dto.TimeStamp = reader.GetDateTime("TimeStamp");
                    dto.PCID = reader["PC_ID"].ToString();
                    dto.action = eventOf(reader["Action"].ToString());
                    activations.Add(dto);
                }
                return activations;
            }
        }


        /// <summary>
        /// Reports OK when writing a timestamped "ServerReset" log entry does not throw, and
        /// SomethingFailed when it does.
        /// </summary>
        public DBOperationStatus TestConnection()
        {
            try
            {

                Log("ServerReset" + DateTime.Now.ToString());


                return DBOperationStatus.OK;
            }
            catch (Exception)
            {
                return DBOperationStatus.SomethingFailed;
            }
            finally
            {
                Disconnect();
            }
        }


        /// <summary>
        /// A license ID of 0 means the code is unknown. Otherwise the answer is Occupied when
        /// FreeLicences is zero or less, and Free when it is above zero.
        /// </summary>
        public States Check(string code)
        {
            DBLicense lic = getLicenseByCode(code);

            if (lic.ID == 0)
            {
                return States.Invalid;
            }

            if (lic.FreeLicences() <= 0)
            {
                return States.Occupied;
            }

            return States.Free;


        }




    }
}
