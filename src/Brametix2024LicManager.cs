using System;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using MySql.Data.MySqlClient;
using RalbeTia.Activate;

namespace RalbeTia
{
    /// <summary>
    /// What an administrator does with a 2024 licence: reads a code's history, frees its seats, and
    /// answers a request that came as a file instead of online.
    /// </summary>
    public class Brametix2024LicManager : Brametix2024LicStore, LicenseManager
    {
        public Brametix2024LicManager(IAddressProvider where, DatabaseAuth auth) : base(where, auth)
        {
        }

        /// <summary>
        /// The code's ACTIVATIONS_LOG rows, oldest first.
        /// </summary>
        public DataTable GetHistory(string code)
        {
            MySqlCommand command = new MySqlCommand("SELECT Code, PC_ID, Action, TimeStamp FROM ACTIVATIONS_LOG WHERE Code=?Code ORDER BY TimeStamp");
            command.Parameters.AddWithValue("?Code", code);
            try
            {
                DataTable history = new DataTable();
                using (MySqlDataReader reader = Query(command))
                {
                    history.Load(reader);
                }
                return history;
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Frees every seat of the code's licence.
        /// </summary>
        public DBCodeResetResult Reset(string code)
        {
            try
            {
                DBLicense lic = GetLicenseByCode(code);
                if (!lic.IsValid())
                {
                    return new DBCodeResetResult(DBCodeResetResult.DBResetStatus.eLicenseNotFound);
                }
                MySqlCommand c = new MySqlCommand("UPDATE `ACTIVATION_STATES` SET `Active` = 0 WHERE `ACTIVATION_STATES`.`LICENSE_ID` = ?LICENSE_ID");
                c.Parameters.AddWithValue("?LICENSE_ID", lic.ID);
                ExecuteNonQuery(c);
                return new DBCodeResetResult(DBCodeResetResult.DBResetStatus.IsOK);
            }
            catch (MySqlException ex)
            {
                return new DBCodeResetResult(ex);
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Answers the OperationRequest in the request file through Evaluate and writes the
        /// OperationResponse to the response file, both as XmlSerializer writes them.
        /// </summary>
        public void OfflineOperation(string RequestPath, string ResponsePath)
        {
            OperationRequest request;
            using (FileStream input = File.OpenRead(RequestPath))
            {
                request = (OperationRequest)new XmlSerializer(typeof(OperationRequest)).Deserialize(input);
            }
            OperationResponse response = Evaluate(request);
            using (FileStream output = File.Create(ResponsePath))
            {
                new XmlSerializer(typeof(OperationResponse)).Serialize(output, response);
            }
        }
    }
}
