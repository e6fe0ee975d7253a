using System;
using MySql.Data.MySqlClient;

namespace RalbeTia
{
    /// <summary>
    /// The 2024 schema: licences with a seat count (LICENSE), the codes that point at them (CODES),
    /// the seats in use (ACTIVATION_STATES) and every activation and return (ACTIVATIONS_LOG).
    /// </summary>
    public class BrametixMySQL2024 : MySqlDataBase
    {
        public BrametixMySQL2024(IAddressProvider where, DatabaseAuth auth) : base(where, auth)
        {
        }

        private static MySqlCommand command(string sql, string name, object value)
        {
            MySqlCommand cmd = new MySqlCommand(sql);
            cmd.Parameters.AddWithValue(name, value);
            return cmd;
        }

        public override bool HasCode(string code)
        {
            return Convert.ToInt64(Scalar(command("SELECT COUNT(*) FROM CODES WHERE Code=?Code", "?Code", code))) > 0;
        }

        public override DBLicense GetLicenseByCode(string code)
        {
            object id = Scalar(command("SELECT LICENSE_ID FROM CODES WHERE Code=?Code", "?Code", code));
            return new DBLicense { ID = id == null || id is DBNull ? 0 : Convert.ToInt32(id) };
        }

        /// <summary>
        /// Null when the licence has no ACTIVATION_STATES row yet.
        /// </summary>
        public uint? GetActivationsNumber(int licenseId)
        {
            object active = Scalar(command("SELECT Active FROM ACTIVATION_STATES WHERE LICENSE_ID=?LICENSE_ID", "?LICENSE_ID", licenseId));
            return active == null ? (uint?)null : Convert.ToUInt32(active);
        }

        public uint readTotalLicense(int licenseId)
        {
            return Convert.ToUInt32(Scalar(command("SELECT COUNT FROM LICENSE WHERE LICENSE_ID=?LICENSE_ID", "?LICENSE_ID", licenseId)));
        }

        public uint readActiveLicense(int licenseId)
        {
            return GetActivationsNumber(licenseId) ?? 0;
        }

        /// <summary>
        /// Seats bought and not in use, never below 0.
        /// </summary>
        public uint readFreeLicense(int licenseId)
        {
            uint total = readTotalLicense(licenseId);
            uint active = readActiveLicense(licenseId);
            return active >= total ? 0 : total - active;
        }

        public void addActivationLog(string action, Activation_DTO dto)
        {
            MySqlCommand cmd = command("INSERT INTO ACTIVATIONS_LOG (Code, PC_ID, Action, TimeStamp) VALUES(?Code,?PC_ID,?Action,UTC_TIMESTAMP(6))", "?Code", dto.code);
            cmd.Parameters.AddWithValue("?PC_ID", dto.PCID);
            cmd.Parameters.AddWithValue("?Action", action);
            ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Reads back the action word that addActivationLog wrote.
        /// </summary>
        public DBEvents eventOf(string action)
        {
            return action == "RETURN" ? DBEvents.RETURNED : DBEvents.ACTIVATED;
        }

        public override void Log(Activate.OperationRequest request)
        {
            addActivationLog(request is Activate.ReturnRequest ? "RETURN" : "ACTIVATE",
                new Activation_DTO { code = request.code.ToString(), PCID = request.PC });
        }
    }
}
