/*
 * Runs xUnit tests of BrametixMySQL against the 2019 database on 127.0.0.1. xUnit makes a new
 * class instance for each test, and the constructor empties the tables, so each test starts from
 * no codes and no log rows. The helpers read a CODES column for one code or look for a LOG
 * message, and the tests check the rows each store call leaves behind.
 */
using System;
using System.Linq;
using RalbeTia.Activate;
using Xunit;

namespace RalbeTia.Tests
{
    public class CodeStore2019Tests
    {
        static readonly DatabaseAuth auth = DatabaseAuth.DB2019();
        /// <summary>
        /// Field initializers run before the constructor body, so the store is built before Clear
        /// runs.
        /// </summary>
        readonly BrametixMySQL store = new BrametixMySQL(new StaticAddress("127.0.0.1"), auth);

        public CodeStore2019Tests()
        {
            TestDatabase.Clear(auth);
        }

        /// <summary>
        /// The column name is spliced into the SQL text, so callers may pass an expression such as
        /// CONCAT(...); only the code is a parameter.
        /// </summary>
        object column(string name, string code) => TestDatabase.Read(auth, $"SELECT {name} FROM CODES WHERE Code=?Code", code);
        /// <summary>
        /// Matches a LOG row whose message equals the text exactly; the parameter is named ?Code
        /// but carries the message.
        /// </summary>
        bool logged(string message) => TestDatabase.Count(auth, "SELECT COUNT(*) FROM LOG WHERE MESSAGE=?Code", message) > 0;

        [Fact]
        public void ConnectsAndDisconnects()
        {
            var db = new TestDB();
            Assert.Equal(DataBase.ConectionStatus.eOk, db.Connect());
            Assert.True(db.Disconnect());
        }

        [Fact]
        public void InsertAddsAFreeCodeOnce()
        {
            Assert.Equal(DBOperationStatus.eOK, store.Insert("A"));

            Assert.Equal("Free", column("State", "A"));
            Assert.Null(column("Start_Date", "A"));
            // MySQL's CONCAT gives NULL when any argument is NULL, so an empty result shows all
            // four columns are empty strings, not NULL.
            Assert.Equal("", column("CONCAT(PCID, PreviousLic, HostName, HostHash)", "A"));
            // A second insert of the same code must be refused and add no row.
            Assert.Equal(DBOperationStatus.eNotUnique, store.Insert("A"));
            Assert.Equal(1, TestDatabase.Count(auth, "SELECT COUNT(*) FROM CODES"));
        }

        [Fact]
        public void AskForCodeFillsARecordOnlyForAKnownCode()
        {
            store.Insert("A");

            DBRecord record = store.AskForCode("A");
            Assert.True(record.IsInitialized());
            Assert.Equal("Free", record.State);
            Assert.False(record.HaveBeenActivatedBefore());
            // An unknown code gives a record whose Code is null.
            Assert.False(store.AskForCode("B").IsInitialized());
        }

        [Fact]
        public void ActivateBindsThePCAndSetsTheStartDateOnce()
        {
            store.Insert("A");

            Assert.Equal(DBOperationStatus.eOK, store.Activate("A", "PC-1"));
            Assert.Equal("Active", column("State", "A"));
            Assert.Equal("PC-1", column("PCID", "A"));
            var started = (DateTime)column("Start_Date", "A");

            // After the date is overwritten, activating on another PC must rebind the PC but keep
            // the set date, so a later activation leaves the start date alone.
            store.SetActivationDate("A", new DateTime(2020, 1, 2, 3, 4, 5));
            store.Activate("A", "PC-2");
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), column("Start_Date", "A"));
            Assert.Equal("PC-2", column("PCID", "A"));
            // Allows five minutes either way between the test host's UTC clock and the stored
            // start date.
            Assert.True(Math.Abs((started - DateTime.UtcNow).TotalMinutes) < 5);
        }

        [Fact]
        public void ResetReturnLockAndReturnUpdatedClearWhatTheySay()
        {
            // Every code is brought to the same state, active on its own PC with previous licence
            // OLD and a host name, so the four operations below can be compared.
            foreach (string code in new[] { "R", "T", "L", "U" })
            {
                store.Insert(code);
                store.Activate(code, "PC-" + code);
                store.SaveUpdate(code, "OLD");
                store.SetHostMasked(code, "host");
            }

            store.Reset("R");
            store.Return("T");
            store.Lock("L");
            store.MarkAsUpdated("U");
            store.ReturnUpdated("U");

            // Reset and Return must both free the code and clear PC and host, while the start date
            // and previous licence stay.
            foreach (string code in new[] { "R", "T" })
            {
                Assert.Equal("Free", column("State", code));
                Assert.Equal("", column("CONCAT(PCID, HostName, HostHash)", code));
                Assert.NotNull(column("Start_Date", code));
                Assert.Equal("OLD", column("PreviousLic", code));
            }
            // Lock changes only the state; the PC stays bound.
            Assert.Equal("Locked", column("State", "L"));
            Assert.Equal("PC-L", column("PCID", "L"));
            // ReturnUpdated clears PC and host but leaves the state Updated.
            Assert.Equal("Updated", column("State", "U"));
            Assert.Equal("", column("CONCAT(PCID, HostName, HostHash)", "U"));
        }

        [Fact]
        public void SetActivationDateOverwritesTheStartDate()
        {
            store.Insert("A");

            Assert.Equal(DBOperationStatus.eOK, store.SetActivationDate("A", new DateTime(2021, 6, 7, 8, 9, 10)));
            Assert.Equal(new DateTime(2021, 6, 7, 8, 9, 10), column("Start_Date", "A"));
        }

        [Fact]
        public void EveryJobWritesItsLogRow()
        {
            // log writes a row even before any code exists.
            Assert.Equal(DBOperationStatus.eOK, store.log("by hand", "A"));
            store.Insert("A");
            store.Activate("A", "PC-1");
            store.Reset("A");
            store.Log(DataBase.DBEvents.RETURNED, "A");

            // Each message must equal a LOG row, so an insert is expected to log exactly "create:
            // " with its trailing space.
            Assert.True(new[] { "by hand", "create: ", "activate", "reset", "RETURNED" }.All(logged));
        }

        [Fact]
        public void GetAllLicencesGroupsEachChainOfUpdates()
        {
            foreach (string code in new[] { "A", "B", "C", "D" })
                store.Insert(code);
            // B records A as its previous licence and C records B, which forms the chain A, B, C.
            store.SaveUpdate("B", "A");
            store.SaveUpdate("C", "B");

            Assert.Equal(new[] { "A", "B", "C", "D" }, store.GetAllCodes().OrderBy(c => c));
            // The chain becomes one licence, listed from its first code; D has no updates and
            // stands alone. Sorting the joined strings keeps the test independent of row order.
            Assert.Equal(new[] { "A B C", "D" }, store.GetAllLicences().Select(l => string.Join(" ", l.Codes)).OrderBy(c => c));
        }

        [Fact]
        public void UpdatesAddedBeforeTheirFirstCodeStartTheRecord()
        {
            var licences = new v2019.License_DTOs();
            // Updates arrive before A was ever added, and AddUpdate must still open a record
            // starting with A.
            licences.AddUpdate("B", "A");
            licences.AddUpdate("C", "B");
            licences.Add("D");

            Assert.Equal(new[] { "A B C", "D" }, licences.Select(l => string.Join(" ", l.Codes)));
        }

        [Fact]
        public void InternalMembersWorkAgainstTheSchema()
        {
            store.Insert("AB-1");
            store.Insert("AB-2");
            store.Insert("XY-3");
            store.Activate("AB-2", "PC-2");
            store.SetHostMasked("AB-2", "host");
            store.SetHostHash("AB-2", "hash");
            store.SaveUpdate("AB-2", "AB-1");
            store.SaveUpdate("XY-3", "AB-1");

            // The test expects AB to match AB-1 and AB-2 but not XY-3.
            var found = store.FindTheCode("AB").OrderBy(r => r.Code).ToList();
            Assert.Equal(new[] { "AB-1", "AB-2" }, found.Select(r => r.Code));
            Assert.False(found[0].HaveBeenActivatedBefore());
            Assert.True(found[1].HaveBeenActivatedBefore());
            Assert.Equal("hash", found[1].HostHash);

            // Only AB-2 was activated, so prefix AB yields its activation and XY yields null.
            Activation_DTO activation = store.GetActivation("AB").Value;
            Assert.Equal("AB-2 PC-2 host hash", $"{activation.code} {activation.PCID} {activation.HostName} {activation.HostHash}");
            Assert.Null(store.GetActivation("XY"));

            store.MarkAsUpdated("AB-1");
            store.ClearPreviousLices("AB-1");
            Assert.Equal("Updated", column("State", "AB-1"));
            // No row may keep a previous licence afterwards, including AB-2 and XY-3, which both
            // pointed at AB-1.
            Assert.Equal(0, TestDatabase.Count(auth, "SELECT COUNT(*) FROM CODES WHERE PreviousLic <> ''"));
        }
    }
}
