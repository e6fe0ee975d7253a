using System;

namespace RalbeTia
{
    /// <summary>
    /// A 2024 licence: its id (0 when no code matched) and its seats.
    /// </summary>
    public class DBLicense
    {
        public int ID;
        public uint TotalLicences;
        public uint ActiveLicences;

        public bool IsValid()
        {
            return ID > 0;
        }

        public int FreeLicences()
        {
            return (int)TotalLicences - (int)ActiveLicences;
        }
    }

    /// <summary>
    /// A row of the 2019 CODES table; empty when the code is not there.
    /// </summary>
    public class DBRecord
    {
        public string Code { get; }
        public string State { get; }
        public string PCID { get; }
        public DateTime StartDate { get; }
        public string PreviousLic { get; }
        public string Host { get; set; }
        public string HostHash { get; set; }

        public DBRecord()
        {
        }

        public DBRecord(string code, string state, string pcid, DateTime startDate, string previousLic, string host, string hostHash)
        {
            Code = code;
            State = state;
            PCID = pcid;
            StartDate = startDate;
            PreviousLic = previousLic;
            Host = host;
            HostHash = hostHash;
        }

        /// <summary>
        /// A code that was never activated has no start date, read as default(DateTime).
        /// </summary>
        public bool HaveBeenActivatedBefore()
        {
            return StartDate != default(DateTime);
        }

        public bool IsInitialized()
        {
            return Code != null;
        }
    }

    /// <summary>
    /// One activation or return of a code on a PC.
    /// </summary>
    public struct Activation_DTO
    {
        public string code;
        public DataBase.DBEvents action;
        public string PCID;
        public DateTime TimeStamp;
        public string HostName;
        public string HostHash;

        public bool IsInitialized()
        {
            return code != null;
        }
    }
}
