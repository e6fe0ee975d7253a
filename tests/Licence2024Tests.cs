/*
 * Tests run the licence factory and store against a live MySQL database. The factory's Insert,
 * Extend, Update and InsertAsSingleLicense calls set up licences and codes. The store's Activate,
 * Return, Check and Evaluate calls are then made against those rows. Each result is checked twice:
 * once through the returned status or state, and once by reading the tables directly through
 * TestDatabase. The factory writes rows that the store then reads, so each test depends on the
 * tables being emptied first.
 */
using System.Collections.Generic;
using System.Linq;
using RalbeTia.Activate;
using Xunit;

namespace RalbeTia.Tests
{
    public class Licence2024Tests
    {
        /// <summary>
        /// The store and the TestDatabase reads use these same credentials, so the direct table
        /// reads see exactly what the store wrote.
        /// </summary>
        static readonly DatabaseAuth auth = DatabaseAuth.DB2024Schema2019();
        readonly Brametix2024LicFactory factory = new Brametix2024LicFactory();
        readonly Brametix2024LicStore store = new Brametix2024LicStore(new DnsAddress2024(), auth);

        /// <summary>
        /// xUnit builds a new instance for every test, so this constructor clears all tables before
        /// each one. That is why parallel test runs are disabled.
        /// </summary>
        public Licence2024Tests()
        {
            TestDatabase.Clear(auth);
        }

        static ActivationRequest activation(string code, string pc) => new ActivationRequest { code = new LicenseCode(code), PC = pc };
        static ReturnRequest returning(string code, string pc) => new ReturnRequest { code = new LicenseCode(code), PC = pc };
        static CheckRequest check(string code, string version) => new CheckRequest { code = new LicenseCode(code), version = version };

        /// <summary>
        /// This reads the seats bought for a licence from its COUNT column. When no row matches,
        /// Read gives null and Convert.ToInt64(null) gives 0.
        /// </summary>
        long seatsOf(string code) => TestDatabase.Count(auth, "SELECT COUNT FROM LICENSE JOIN CODES USING (LICENSE_ID) WHERE Code=?Code", code);
        long activeOf(string code) => TestDatabase.Count(auth, "SELECT Active FROM ACTIVATION_STATES JOIN CODES USING (LICENSE_ID) WHERE Code=?Code", code);
        /// <summary>
        /// The action is pasted into the SQL text, while the code is bound to ?Code.
        /// </summary>
        long logRows(string code, string action) => TestDatabase.Count(auth, $"SELECT COUNT(*) FROM ACTIVATIONS_LOG WHERE Code=?Code AND Action='{action}'", code);

        [Fact]
        public void InsertCreatesALicenceOnceForACode()
        {
            Assert.Equal(DBCodeInsertResult.DBInsertStatus.IsOK, factory.Insert("A", 3).Status);
            Assert.Equal(3, seatsOf("A"));

            // A second insert for the same code is refused and adds no second LICENSE row, even
            // with a different seat count.
            Assert.Equal(DBCodeInsertResult.DBInsertStatus.eAlreadyInDatabase, factory.Insert("A", 5).Status);
            Assert.Equal(1, TestDatabase.Count(auth, "SELECT COUNT(*) FROM LICENSE"));
        }

        [Fact]
        public void ExtendSetsTheSeatCountOfAKnownCode()
        {
            factory.Insert("A", 3);

            // Extend replaces the seat count rather than adding to it: 3 followed by 5 leaves 5,
            // not 8. An unknown code reports eUnknown.
            Assert.Equal(DBCodeInsertResult.DBInsertStatus.IsOK, factory.Extend("A", 5).Status);
            Assert.Equal(5, seatsOf("A"));
            Assert.Equal(DBCodeInsertResult.DBInsertStatus.eUnknown, factory.Extend("B", 5).Status);
        }

        [Fact]
        public void UpdateAddsANewCodeToTheOldCodesLicence()
        {
            factory.Insert("A", 2);

            // Update links code B to A's existing licence instead of creating a new one. An
            // unknown old code gives eLicenseNotFound, and reusing a code that already exists
            // gives eAlreadyInDatabase.
            Assert.Equal(DBUpdateResult.DBUpdateStatus.IsOK, factory.Update("A", "B").Status);
            Assert.Equal(TestDatabase.Read(auth, "SELECT LICENSE_ID FROM CODES WHERE Code=?Code", "A"),
                         TestDatabase.Read(auth, "SELECT LICENSE_ID FROM CODES WHERE Code=?Code", "B"));
            Assert.Equal(DBUpdateResult.DBUpdateStatus.eLicenseNotFound, factory.Update("X", "C").Status);
            Assert.Equal(DBUpdateResult.DBUpdateStatus.eAlreadyInDatabase, factory.Update("A", "B").Status);
        }

        [Fact]
        public void InsertAsSingleLicenseGivesEveryCodeOneSeat()
        {
            // All three codes share one licence row, and that licence gets a seat count of 1
            // rather than one seat per code.
            Assert.Equal(DBCodeInsertResult.DBInsertStatus.IsOK, factory.InsertAsSingleLicense(new List<string> { "A", "B", "C" }).Status);

            Assert.Equal(1, TestDatabase.Count(auth, "SELECT COUNT(DISTINCT LICENSE_ID) FROM CODES"));
            Assert.Equal(3, TestDatabase.Count(auth, "SELECT COUNT(*) FROM CODES"));
            Assert.Equal(1, seatsOf("C"));
        }

        [Fact]
        public void ActivateCountsASeatAndLogsIt()
        {
            factory.Insert("A", 2);

            ActivationResponse response = store.Activate(activation("A", "PC-1"));

            Assert.Equal(DBOperationStatus.OK, response.status);
            // The first activation on a licence with a free seat reports Free. It fills in a
            // timestamp, raises Active to 1 and writes one ACTIVATE log row. An unknown code
            // reports Invalid.
            Assert.Equal(States.Free, response.state);
            Assert.NotNull(response.timeStamp);
            Assert.Equal(1, activeOf("A"));
            Assert.Equal(1, logRows("A", "ACTIVATE"));
            Assert.Equal(States.Invalid, store.Activate(activation("X", "PC-1")).state);
        }

        [Fact]
        public void ActivationsStopAtHalfAgainTheSeatsBought()
        {
            factory.Insert("A", 2);

            // With 2 seats, the limit works out to 2 plus half of 2, which is 3. The second call
            // already reports Occupied, the third still succeeds, and the fourth is refused with
            // CanNotActivate while Active stays at 3.
            Assert.Equal(States.Free, store.Activate(activation("A", "PC-1")).state);
            Assert.Equal(States.Occupied, store.Activate(activation("A", "PC-2")).state);
            Assert.Equal(DBOperationStatus.OK, store.Activate(activation("A", "PC-3")).status);
            ActivationResponse refused = store.Activate(activation("A", "PC-4"));

            Assert.Equal(DBOperationStatus.CanNotActivate, refused.status);
            Assert.Equal(States.Occupied, refused.state);
            Assert.Equal(3, activeOf("A"));
        }

        [Fact]
        public void ActivateADtoTakesASeatPastTheLimit()
        {
            factory.Insert("A", 1);

            // The Activation_DTO overload skips the seat limit. Three calls from the same PC on a
            // single-seat licence all count and are all logged.
            for (int i = 0; i < 3; i++)
                store.Activate(new Activation_DTO { code = "A", PCID = "PC-1" });

            Assert.Equal(3, activeOf("A"));
            Assert.Equal(3, logRows("A", "ACTIVATE"));
        }

        [Fact]
        public void ReturnGivesBackTheSeatOfAnActivatedPC()
        {
            factory.Insert("A", 2);
            store.Activate(activation("A", "PC-1"));

            // Returning from a PC that never activated gives NOT_ACTIVATED.
            Assert.Equal(ReturnResponse.ReturnStates.NOT_ACTIVATED, store.Return(returning("A", "PC-2")).state);
            ReturnResponse response = store.Return(returning("A", "PC-1"));

            Assert.Equal(DBOperationStatus.OK, response.status);
            Assert.Equal(ReturnResponse.ReturnStates.OK, response.state);
            Assert.Equal(0, activeOf("A"));
            Assert.Equal(1, logRows("A", "RETURN"));
            // A second return from the same PC still reports OK, but writes no new RETURN row.
            Assert.Equal(ReturnResponse.ReturnStates.OK, store.Return(returning("A", "PC-1")).state);
            Assert.Equal(1, logRows("A", "RETURN"));
        }

        [Fact]
        public void ReturnFollowsTheLastRowOfThePC()
        {
            factory.Insert("A", 2);
            store.Activate(activation("A", "PC-1"));
            store.Activate(activation("A", "PC-2"));
            store.Return(returning("A", "PC-1"));

            // PC-1's last row is its return: nothing to give back while PC-2 still holds a seat.
            Assert.Equal(ReturnResponse.ReturnStates.OK, store.Return(returning("A", "PC-1")).state);
            Assert.Equal(1, activeOf("A"));

            // After PC-1 activates again, its last row is an activation, so this return frees a
            // seat again. That leaves PC-2's single seat and a second RETURN row.
            store.Activate(activation("A", "PC-1"));
            store.Return(returning("A", "PC-1"));
            Assert.Equal(1, activeOf("A"));
            Assert.Equal(2, logRows("A", "RETURN"));
        }

        [Fact]
        public void EvaluateAnswersEachKindOfRequest()
        {
            factory.Insert("A", 2);

            // Evaluate picks its handling from the request's runtime type, and the caller casts
            // the response to match. A plain OperationRequest gets a NullResponse.
            Assert.Equal(States.Free, ((ActivationResponse)store.Evaluate(activation("A", "PC-1"))).state);
            var checkedLicense = (CheckResponse)store.Evaluate(check("A", ""));
            Assert.Equal(DBStates.OK, checkedLicense.state);
            Assert.NotNull(checkedLicense.timeStamp);
            Assert.Equal(ReturnResponse.ReturnStates.OK, ((ReturnResponse)store.Evaluate(returning("A", "PC-1"))).state);
            Assert.Equal(0, activeOf("A"));
            Assert.IsType<NullResponse>(store.Evaluate(new OperationRequest { code = new LicenseCode("A"), PC = "PC-1" }));

            // An unknown code and an empty code both set invalidCode.
            Assert.True(((CheckResponse)store.Evaluate(check("X", ""))).invalidCode);
            Assert.True(((CheckResponse)store.Evaluate(check("", ""))).invalidCode);
        }

        [Fact]
        public void CheckRequestRuleDependsOnTheVersion()
        {
            factory.Insert("A", 2);
            store.Activate(activation("A", "PC-1"));
            store.Activate(activation("A", "PC-2"));

            // Here 2 of 2 seats are active. An empty version reports FULL, version 2025.1 still
            // reports OK, and 2023.4 reports UNKNOWN. Once a third seat is taken, 2025.1 also
            // reports FULL.
            Assert.Equal(DBStates.FULL, ((CheckResponse)store.Evaluate(check("A", ""))).state);
            Assert.Equal(DBStates.OK, ((CheckResponse)store.Evaluate(check("A", "2025.1"))).state);
            Assert.Equal(DBStates.UNKNOWN, ((CheckResponse)store.Evaluate(check("A", "2023.4"))).state);

            store.Activate(activation("A", "PC-3"));
            Assert.Equal(DBStates.FULL, ((CheckResponse)store.Evaluate(check("A", "2025.1"))).state);
        }

        [Fact]
        public void CheckTellsWhetherSeatsAreLeft()
        {
            factory.Insert("A", 1);

            // On a single-seat licence, Check gives Free before any activation and Occupied after
            // one. An unknown code gives Invalid.
            Assert.Equal(States.Free, store.Check("A"));
            store.Activate(activation("A", "PC-1"));
            Assert.Equal(States.Occupied, store.Check("A"));
            Assert.Equal(States.Invalid, store.Check("X"));
        }

        [Fact]
        public void TestConnectionFailsWithoutTheDatabase()
        {
            Assert.Equal(DBOperationStatus.OK, store.TestConnection());

            var wrongPassword = new DatabaseAuth(auth.DbName, auth.User, "wrong");
            // A wrong password makes TestConnection return SomethingFailed instead of letting an
            // exception escape the call.
            Assert.Equal(DBOperationStatus.SomethingFailed, new Brametix2024LicStore(new DnsAddress2024(), wrongPassword).TestConnection());
        }

        [Fact]
        public void ReadAllReturnsTheCodesAndActivationsOfALicence()
        {
            factory.InsertAsSingleLicense(new List<string> { "A", "B" });
            store.Activate(activation("A", "PC-1"));
            store.Return(returning("A", "PC-1"));
            store.Activate(activation("B", "PC-2"));
            // The licence is found through code B, but ReadAllCodes returns both codes. The codes
            // are sorted here only because their order is not asserted.
            DBLicense licence = store.GetLicenseByCode("B");

            Assert.Equal(new[] { "A", "B" }, store.ReadAllCodes(licence).OrderBy(c => c));
            List<Activation_DTO> activations = store.ReadAllActivations(licence);
            // Activations come back in the order they happened, across both codes. Their action
            // text reads ACTIVATED and RETURNED, unlike the ACTIVATE and RETURN values that
            // logRows matches.
            Assert.Equal(new[] { "A PC-1 ACTIVATED", "A PC-1 RETURNED", "B PC-2 ACTIVATED" },
                         activations.Select(a => $"{a.code} {a.PCID} {a.action}"));
            Assert.All(activations, a => Assert.NotEqual(default(System.DateTime), a.TimeStamp));
        }
    }
}
