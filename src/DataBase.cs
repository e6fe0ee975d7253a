/*
 * Declares what every licence database offers: the events and connection results it reports,
 * connecting and disconnecting, and three kinds of log entry.
 */
using System;

namespace RalbeTia
{
    /// <summary>
    /// A licence database: how to reach it and what it logs.
    /// </summary>
    public abstract class DataBase
    {
        public enum DBEvents
        {
            CODE_PREVIOUSLY_IN_DB,
            NEWLICENSECREATED,
            FAILED_TO_INSERT,
            FAILED_TO_EXTEND,
            FAILED_TO_UPDATE,
            ACTIVATED,
            RETURNED
        }

        public enum ConectionStatus
        {
            eOk,
            eFailedToConnect,
            eServerNotRuning,
            eNoPermision,
            eAutorizationFailed,
            eNoSuchDataBase,
            eUnexpectedError
        }

        /// <summary>
        /// MySqlDataBase calls this from its own constructor to build the connection, so an
        /// override runs before any derived constructor body.
        /// </summary>
        protected abstract void Initialize();

        public abstract ConectionStatus Connect();

        public abstract bool Disconnect();

        public abstract void Log(DBEvents dbEvent, string code);

        public abstract void Log(Exception ex);

        /// <summary>
        /// BrametixMySQL2024 writes a ReturnRequest as a RETURN row and any other request as
        /// ACTIVATE.
        /// </summary>
        public abstract void Log(Activate.OperationRequest request);
    }
}
