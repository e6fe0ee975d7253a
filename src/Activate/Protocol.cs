using System;
using System.Xml.Serialization;

namespace RalbeTia.Activate
{
    // What a client asks of the licence store and what it answers. The XmlInclude attributes let
    // XmlSerializer write and read any request as an OperationRequest and any answer as an
    // OperationResponse, the format of Brametix2024LicManager.OfflineOperation's files.

    public enum DBOperationStatus { OK, CanNotActivate, SomethingFailed, eOK, eNotUnique }

    /// <summary>
    /// The state of a licence's seats as an activation sees it.
    /// </summary>
    public enum States { Free, Occupied, Invalid, DBFailure }

    /// <summary>
    /// The state of a licence as a check sees it.
    /// </summary>
    public enum DBStates { UNKNOWN, OK, FULL }

    public class LicenseCode
    {
        public string Value;

        public LicenseCode()
        {
        }

        public LicenseCode(string value)
        {
            Value = value;
        }

        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(Value);
        }

        public override string ToString()
        {
            return Value ?? "";
        }
    }

    [XmlInclude(typeof(ActivationRequest)), XmlInclude(typeof(CheckRequest)), XmlInclude(typeof(ReturnRequest))]
    public class OperationRequest
    {
        public LicenseCode code;
        public string PC;
    }

    public class ActivationRequest : OperationRequest
    {
    }

    public class CheckRequest : OperationRequest
    {
        /// <summary>
        /// The client's version, which picks the rule of the check.
        /// </summary>
        public string version = "";
    }

    public class ReturnRequest : OperationRequest
    {
    }

    [XmlInclude(typeof(ActivationResponse)), XmlInclude(typeof(CheckResponse)), XmlInclude(typeof(ReturnResponse)), XmlInclude(typeof(NullResponse))]
    public class OperationResponse
    {
        public DBOperationStatus status;

        /// <summary>
        /// What went wrong, where something did; not written to a response file.
        /// </summary>
        [XmlIgnore]
        public Exception es;
    }

    public class ActivationResponse : OperationResponse
    {
        public States state;
        /// <summary>
        /// The licence's first activation.
        /// </summary>
        public DateTime? timeStamp;

        public ActivationResponse()
        {
        }

        public ActivationResponse(DBOperationStatus status, States state)
        {
            this.status = status;
            this.state = state;
        }

        public ActivationResponse(States state, DateTime timeStamp) : this(DBOperationStatus.OK, state)
        {
            this.timeStamp = timeStamp;
        }
    }

    public class CheckResponse : OperationResponse
    {
        public string code;
        public bool invalidCode;
        public DBStates state;
        /// <summary>
        /// The licence's first activation, where there was one.
        /// </summary>
        public DateTime? timeStamp;

        public CheckResponse()
        {
        }

        public CheckResponse(string code, DBOperationStatus status, DBStates state, DateTime? timeStamp)
        {
            this.code = code;
            this.status = status;
            this.state = state;
            this.timeStamp = timeStamp;
        }

        public CheckResponse(string code, Exception ex) : this(code, DBOperationStatus.SomethingFailed, DBStates.UNKNOWN, null)
        {
            es = ex;
        }

        public static CheckResponse InvalidCodeResponse(string code)
        {
            return new CheckResponse(code, DBOperationStatus.OK, DBStates.UNKNOWN, null) { invalidCode = true };
        }
    }

    public class ReturnResponse : OperationResponse
    {
        public enum ReturnStates { OK, NOT_ACTIVATED }

        public ReturnStates state;

        public ReturnResponse()
        {
        }

        public ReturnResponse(DBOperationStatus status)
        {
            this.status = status;
        }

        public ReturnResponse(ReturnStates state)
        {
            this.state = state;
        }
    }

    public class NullResponse : OperationResponse
    {
    }
}
