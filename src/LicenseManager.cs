/*
 * Contract for reading a code's history, resetting a code, and offline handling given request and
 * response paths.
 */
namespace RalbeTia
{
    using System.Data;

    public interface LicenseManager
    {
        DataTable GetHistory (string code) ;

        DBCodeResetResult Reset(string code);

        void OfflineOperation(string RequestPath, string ResponsePath);
    }
}
