/*
 * Contract for adding, replacing and extending license codes, each reporting back through a DB
 * result type.
 */
namespace RalbeTia
{
    using System.Collections.Generic;

    public interface LicenseFactory
    {
        /// <summary>
        /// ileStanowisk defaults to 1 when the caller omits it.
        /// </summary>
        DBCodeInsertResult Insert(string code, int ileStanowisk = 1);

        DBUpdateResult Update(string oldcode, string newcode);

        DBCodeInsertResult Extend(string code, uint qnt);

        DBCodeInsertResult InsertAsSingleLicense(List<string> codes);
    }
}
