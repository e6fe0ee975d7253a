/*
 * Tests Brametix2024LicManager against the 2024 database. Before each test the tables are emptied
 * and code A is created with two seats. The tests check the activation history, the freeing of
 * seats, and requests answered as XML files.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using RalbeTia.Activate;
using Xunit;

namespace RalbeTia.Tests
{
    public class LicManager2024Tests
    {
        static readonly DatabaseAuth auth = DatabaseAuth.DB2024Schema2019();
        /// <summary>
        /// DnsAddress2024 is resolved when the manager is built, from RALBETIA_DB_HOST or
        /// localhost.
        /// </summary>
        readonly Brametix2024LicManager manager = new Brametix2024LicManager(new DnsAddress2024(), auth);

        public LicManager2024Tests()
        {
            TestDatabase.Clear(auth);
            new Brametix2024LicFactory().Insert("A", 2);
        }

        static ActivationRequest activation(string code, string pc) => new ActivationRequest { code = new LicenseCode(code), PC = pc };

        [Fact]
        public void GetHistoryListsTheCodesRowsOldestFirst()
        {
            manager.Activate(activation("A", "PC-1"));
            manager.Activate(activation("A", "PC-2"));
            manager.Return(new ReturnRequest { code = new LicenseCode("A"), PC = "PC-1" });

            DataTable history = manager.GetHistory("A");

            // GetHistory sorts by TimeStamp, which is written as UTC_TIMESTAMP(6) in microseconds,
            // so three quick actions still come back in the order they were made.
            Assert.Equal(new[] { "PC-1 ACTIVATE", "PC-2 ACTIVATE", "PC-1 RETURN" },
                         history.Rows.Cast<DataRow>().Select(r => $"{r["PC_ID"]} {r["Action"]}"));
            // An unknown code gives an empty table, not an error.
            Assert.Equal(0, manager.GetHistory("X").Rows.Count);
        }

        [Fact]
        public void ResetFreesEverySeat()
        {
            manager.Activate(activation("A", "PC-1"));
            manager.Activate(activation("A", "PC-2"));
            manager.Activate(activation("A", "PC-3"));

            Assert.Equal(DBCodeResetResult.DBResetStatus.IsOK, manager.Reset("A").Status);
            // Reset updates Active to 0 rather than deleting the row.
            Assert.Equal(0, TestDatabase.Count(auth, "SELECT Active FROM ACTIVATION_STATES"));
            // Three PCs had activated the two-seat licence, yet after Reset a fourth is expected
            // to find it Free.
            Assert.Equal(States.Free, manager.Activate(activation("A", "PC-4")).state);
        }

        [Fact]
        public void ResetOfAnUnknownCodeFindsNoLicence()
        {
            Assert.Equal(DBCodeResetResult.DBResetStatus.eLicenseNotFound, manager.Reset("X").Status);
        }

        [Fact]
        public void OfflineOperationAnswersARequestFileWithAResponseFile()
        {
            ActivationResponse answer(string code)
            {
                string request = Path.GetTempFileName(), response = Path.GetTempFileName();
                // The request is written through the base type's serializer, as OfflineOperation
                // reads it; OperationRequest's XmlInclude attributes record the derived type.
                using (var file = File.Create(request))
                    new XmlSerializer(typeof(OperationRequest)).Serialize(file, activation(code, "PC-1"));
                manager.OfflineOperation(request, response);
                using (var file = File.OpenRead(response))
                    return (ActivationResponse)new XmlSerializer(typeof(OperationResponse)).Deserialize(file);
            }

            ActivationResponse accepted = answer("A");
            Assert.Equal(DBOperationStatus.OK, accepted.status);
            Assert.Equal(States.Free, accepted.state);
            // One seat in use shows that the file request went through Evaluate to the database.
            Assert.Equal(1, TestDatabase.Count(auth, "SELECT Active FROM ACTIVATION_STATES"));
            // Code X has no licence, so the response file carries Invalid.
            Assert.Equal(States.Invalid, answer("X").state);
        }
    }
}
