/*
 * Result holders that database jobs hand back: an insert, an update, a licence creation and a
 * reset each get a status. A constructor taking an exception maps it to that type's unknown or
 * unexpected status, and only DBCodeResetResult keeps the exception itself.
 */
using System;

namespace RalbeTia
{
    public class DBCodeInsertResult
    {
        public enum DBInsertStatus
        {
            IsOK,
            eAlreadyInDatabase,
            eUnknown
        }

        public DBInsertStatus Status { get; }

        public DBCodeInsertResult(DBInsertStatus status)
        {
            Status = status;
        }

        /// <summary>
        /// The exception is dropped; only the status eUnknown remains.
        /// </summary>
        public DBCodeInsertResult(Exception ex) : this(DBInsertStatus.eUnknown)
        {
        }

        /// <summary>
        /// Any connection status other than eOk, such as eNoPermision, becomes eUnknown.
        /// </summary>
        public DBCodeInsertResult(DataBase.ConectionStatus status)
            : this(status == DataBase.ConectionStatus.eOk ? DBInsertStatus.IsOK : DBInsertStatus.eUnknown)
        {
        }
    }

    public class DBUpdateResult
    {
        public enum DBUpdateStatus
        {
            IsOK,
            eLicenseNotFound,
            eAlreadyInDatabase,
            eUnknown
        }

        public DBUpdateStatus Status { get; }

        public DBUpdateResult(DBUpdateStatus status)
        {
            Status = status;
        }

        public DBUpdateResult(Exception ex) : this(DBUpdateStatus.eUnknown)
        {
        }
    }

    public class DBCreateLicenseResult
    {
        public DataBase.ConectionStatus Stat { get; }
        public int LicId { get; }

        /// <summary>
        /// LicId is set only by this constructor; the other two leave it 0.
        /// </summary>
        public DBCreateLicenseResult(int licId)
        {
            Stat = DataBase.ConectionStatus.eOk;
            LicId = licId;
        }

        public DBCreateLicenseResult(DataBase.ConectionStatus stat)
        {
            Stat = stat;
        }

        public DBCreateLicenseResult(Exception ex) : this(DataBase.ConectionStatus.eUnexpectedError)
        {
        }
    }

    public class DBCodeResetResult
    {
        public enum DBResetStatus
        {
            IsOK,
            eLicenseNotFound,
            eUnknown
        }

        public DBResetStatus Status { get; }
        public Exception Exception { get; }

        public DBCodeResetResult(DBResetStatus status)
        {
            Status = status;
        }

        /// <summary>
        /// Brametix2024LicManager.Reset builds this from a caught MySqlException, so the caller can
        /// read what failed.
        /// </summary>
        public DBCodeResetResult(Exception ex) : this(DBResetStatus.eUnknown)
        {
            Exception = ex;
        }
    }
}
