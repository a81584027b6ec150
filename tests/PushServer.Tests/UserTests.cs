/*
 * Tests for how the push server stores users and biometric templates, sharing one Server fixture
 * across the class. Each test registers a device by serial number, posts tab-separated user or
 * template records to the cdata or querydata endpoint, then reads the database tables back to
 * check what was written. The tests cover both the newer tabledata format and the older OPERLOG
 * format. Distinct serials and pins keep each test's rows apart in the shared fixture.
 */
using System.Data;
using Xunit;

namespace PushServer.Tests
{
    // Users and biometrics
    public class UserTests : IClassFixture<Server>
    {
        /// <summary>
        /// Provided by xUnit through IClassFixture, so all tests in this class see the same server
        /// and database.
        /// </summary>
        private readonly Server _server;

        public UserTests(Server server)
        {
            _server = server;
        }

        /// <summary>
        /// Assert.Single makes the lookup fail on zero rows and also on duplicates, so repeated
        /// posts for one pin must not create a second employee.
        /// </summary>
        private DataRow Employee(int number)
        {
            DataTable table = _server.Query("SELECT * FROM Employees WHERE number = @p0", number);
            Assert.Single(table.Rows);
            return table.Rows[0];
        }

        private DataTable Rows(string table, string idEmployees)
        {
            // Ordering by the index column makes positional asserts stable, and the brackets are
            // needed because index is an SQL keyword.
            return _server.Query("SELECT * FROM " + table + " WHERE idEmployees = @p0 ORDER BY [index]", idEmployees);
        }

        [Fact]
        public void UserPostCreatesEmployeeWithPasswordCardAndDeviceRow()
        {
            // The returned device id is needed to find the employee-to-device link row.
            string idDevice = _server.AddDevice("USR3");

            _server.Post("cdata?SN=USR3&table=tabledata&tablename=user&count=1&pushver=3.1.2",
                "user uid=1\tcardno=12345678\tpin=201\tpassword=4321\tgroup=1\tname=Rita\tprivilege=14\n");
            // This repeat for pin 201 sends a new card, an empty password and privilege 0. The
            // asserts expect the card replaced, the stored password kept, and the device flags
            // taken from this post.
            _server.Post("cdata?SN=USR3&table=tabledata&tablename=user&count=1", "user uid=1\tcardno=555\tpin=201\tpassword=\tname=Rita\tprivilege=0\n");

            DataRow employee = Employee(201);
            string idEmployee = employee["idEmployees"].ToString();
            Assert.Equal("Rita", employee["name"]);
            Assert.Equal("4321", employee["password"]);
            DataTable cards = _server.Query("SELECT * FROM RfidCards WHERE idEmployees = @p0", idEmployee);
            Assert.Single(cards.Rows);
            Assert.Equal("555", cards.Rows[0]["number"]);
            DataTable onDevice = _server.Query("SELECT * FROM EmployeesGPRS WHERE idEmployees = @p0 AND idDevices = @p1", idEmployee, idDevice);
            Assert.Single(onDevice.Rows);
            // Zero although the first post had privilege 14, because the later post's privilege 0
            // wins.
            Assert.Equal(0L, onDevice.Rows[0]["isAdmin"]);
            Assert.Equal(0L, onDevice.Rows[0]["havePass"]);
        }

        [Fact]
        public void QueryDataUsersAreCountedAndCreated()
        {
            _server.AddDevice("USRQ");

            // The querydata reply reports how many user records were handled.
            Assert.Equal("user=1", _server.Post("querydata?SN=USRQ&type=tabledata&tablename=user&count=1&pushver=3.1.2",
                "user uid=2\tcardno=0\tpin=202\tpassword=\tgroup=1\tname=Tiago\tprivilege=0\n"));

            Assert.Equal("Tiago", Employee(202)["name"]);
        }

        [Fact]
        public void OlderUserPostTurnsTheHexCardIntoItsNumber()
        {
            _server.AddDevice("USR2");

            // The older format uses capitalised keys and a bracketed hex card, which is expected
            // to be stored as a decimal digit string.
            _server.Post("cdata?SN=USR2&table=OPERLOG&Stamp=1&pushver=2.4.1", "USER PIN=203\tName=Luis\tPri=0\tPasswd=99\tCard=[E8C2A30000]\tGrp=1\tTZ=1\n");

            DataRow employee = Employee(203);
            Assert.Equal("99", employee["password"]);
            Assert.Equal("10732264", _server.Query("SELECT * FROM RfidCards WHERE idEmployees = @p0", employee["idEmployees"]).Rows[0]["number"]);
        }

        [Fact]
        public void TemplatesAreStoredWholeAndOnce()
        {
            _server.AddDevice("BIO3");
            string idEmployee = _server.AddEmployee(204, "Sara");
            string fingers = "templatev10 pin=204\tfingerid=6\tsize=8\tvalid=1\ttemplate=QUJDRA==\n";
            string bio = "biodata pin=204\tno=0\tindex=1\tvalid=1\tduress=0\ttype=1\tmajorver=10\tminorver=0\tformat=0\ttmp=RklOR0VS\n" +
                "biodata pin=205\tno=0\tindex=0\tvalid=1\tduress=0\ttype=9\tmajorver=58\tminorver=10\tformat=0\ttmp=RkFDRQ==\n" +
                "biodata pin=204\tno=0\tindex=0\tvalid=1\tduress=0\ttype=8\tmajorver=12\tminorver=0\tformat=0\ttmp=UEFMTQ=\n";

            _server.Post("cdata?SN=BIO3&table=tabledata&tablename=templatev10&count=1&pushver=3.1.2", fingers);
            // The identical second post must not add a row, so FingerPrints ends with one row from
            // here and one from biodata.
            _server.Post("cdata?SN=BIO3&table=tabledata&tablename=templatev10&count=1", fingers);
            _server.Post("cdata?SN=BIO3&table=tabledata&tablename=biodata&count=3", bio);

            // Biodata type 1 lands in FingerPrints, type 8 in Palms and type 9 in Faces. Index 1
            // sorts before finger id 6, which fixes the row order.
            DataTable prints = Rows("FingerPrints", idEmployee);
            Assert.Equal(2, prints.Rows.Count);
            Assert.Equal("RklOR0VS", prints.Rows[0]["template"]);
            Assert.Equal("QUJDRA==", prints.Rows[1]["template"]);
            // Templates are compared as the exact posted text.
            Assert.Equal("UEFMTQ=", Rows("Palms", idEmployee).Rows[0]["template"]);
            // a face of an unknown pin gets its employee
            Assert.Equal("RkFDRQ==", Rows("Faces", Employee(205)["idEmployees"].ToString()).Rows[0]["template"]);
        }

        [Fact]
        public void OlderFingerAndFacePostsAreStored()
        {
            _server.AddDevice("BIO2");
            string idEmployee = _server.AddEmployee(206, "Paulo");

            _server.Post("cdata?SN=BIO2&table=OPERLOG&Stamp=1&pushver=2.4.1", "FP PIN=206\tFID=3\tSize=8\tValid=1\tTMP=QUJDRA==\n");
            // This post carries no pushver and uses upper-case keys, yet it is still expected to
            // be stored.
            _server.Post("cdata?SN=BIO2&table=OPERLOG&Stamp=1", "FACE PIN=206\tFID=50\tSIZE=8\tVALID=1\tTMP=RkFDRQ==\n");

            Assert.Equal("QUJDRA==", Rows("FingerPrints", idEmployee).Rows[0]["template"]);
            DataTable faces = Rows("Faces", idEmployee);
            // Read back as a long, so the index column comes out as a 64-bit integer.
            Assert.Equal(50L, faces.Rows[0]["index"]);
            Assert.Equal("RkFDRQ==", faces.Rows[0]["template"]);
        }
    }
}
