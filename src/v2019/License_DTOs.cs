/*
 * List of license records that group codes; AddUpdate attaches each replacement code to the record
 * holding its predecessor.
 */
namespace RalbeTia.v2019
{
    using System.Collections.Generic;

    public class License_DTOs : List<License_DTO>
    {
        public License_DTOs() : base()
        {
        }

        public void Add (string code)
        {
            this.Add(new License_DTO(code));
        }

        public void AddUpdate (string code, string previousCode)
        {
            // Only the first record containing previousCode gets the new code.
            foreach (License_DTO record in this) {
                if (record.Codes.Contains(previousCode)) {
                    record.Add(code);
                    return;
                }
            }
            // When no record holds previousCode, a new record is built from it, given code, then
            // appended.
            License_DTO newRecord = new License_DTO(previousCode);
            newRecord.Add(code);
            this.Add(newRecord);
        }
    }
}
