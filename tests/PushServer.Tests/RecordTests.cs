/*
 * Posts attendance and temperature lines in both firmware formats and checks the rows they leave
 * in EmployeesMoviments, MovimentsFromDevice and TemperatureRecords. Posting the same body twice
 * shows which tables drop repeats. The tests share one Server and database, so each uses its own
 * serial number and employee numbers. Dates are checked by exact text in SQL.
 */
using System.Data;
using Xunit;

namespace PushServer.Tests
{
    // Attendance and temperature
    public class RecordTests : IClassFixture<Server>
    {
        private readonly Server _server;

        public RecordTests(Server server)
        {
            _server = server;
        }

        private int Count(string sql, params object[] values)
        {
            return _server.Query(sql, values).Rows.Count;
        }

        [Fact]
        public void RealTimeLogIsStoredOnce()
        {
            string idDevice = _server.AddDevice("ATT3");
            string idEmployee = _server.AddEmployee(101, "Ana");
            // One record per line, as tab-separated key=value fields, ending in a newline.
            string post = "time=2026-12-01 08:00:00\tpin=101\tcardno=0\tevent=0\tverifytype=1\tworkcode=4\n";

            Assert.Equal("OK", _server.Post("cdata?SN=ATT3&table=rtlog&pushver=3.1.2", post));
            // The same body is posted again without pushver. Afterwards EmployeesMoviments still
            // holds one row, while MovimentsFromDevice holds two, one per post.
            _server.Post("cdata?SN=ATT3&table=rtlog", post);

            DataTable moviments = _server.Query("SELECT * FROM EmployeesMoviments WHERE idEmployees = @p0", idEmployee);
            Assert.Single(moviments.Rows);
            Assert.Equal(idDevice, moviments.Rows[0]["idDevices"]);
            // workCode is stored as text, so the value is compared with the string "4".
            Assert.Equal("4", moviments.Rows[0]["workCode"]);
            Assert.Equal(2, Count("SELECT * FROM MovimentsFromDevice WHERE pin = '101' AND verify = '1'"));
        }

        [Fact]
        public void PostInSegmentsIsReadWhole()
        {
            _server.AddDevice("ATTS");
            _server.AddEmployee(105, "Luz");
            string idEmployee = _server.AddEmployee(106, "Mar");

            // Two body parts are sent 1.5 s apart under a single Content-Length covering both. Pin
            // 106 is only in the second part, so its movement exists only if the whole body was
            // read.
            Assert.Equal("OK", _server.Post("cdata?SN=ATTS&table=rtlog&pushver=3.1.2",
                "time=2026-12-01 12:00:00\tpin=105\tverifytype=1\n", "time=2026-12-01 12:01:00\tpin=106\tverifytype=1\n"));

            Assert.Equal(1, Count("SELECT * FROM EmployeesMoviments WHERE idEmployees = @p0", idEmployee));
        }

        [Fact]
        public void QueryDataTransactionsAreCountedAndStored()
        {
            _server.AddDevice("ATTQ");
            string idEmployee = _server.AddEmployee(102, "Rui");
            // 2026-12-01 09:30:15 in the terminal's packed seconds
            int seconds = ((((26 * 12 + 11) * 31 + 0) * 24 + 9) * 60 + 30) * 60 + 15;

            // The packed value for 2026-12-01 09:30:15 uses years since 2000 and zero-based month
            // and day: ((((26*12+11)*31+0)*24+9)*60+30)*60+15 = 865157415.
            string answer = _server.Post("querydata?SN=ATTQ&type=tabledata&tablename=transaction&count=1&pushver=3.1.2",
                "transaction cardno=0\tpin=102\tverified=1\tdoorid=0\teventtype=0\tinoutstate=0\ttime_second=" + seconds + "\n");

            // The answer gives the count of transactions taken, which matches count=1 in the
            // request.
            Assert.Equal("transaction=1", answer);
            Assert.Equal(1, Count("SELECT * FROM EmployeesMoviments WHERE idEmployees = @p0 AND date = '2026-12-01 09:30:15'", idEmployee));
        }

        [Fact]
        public void OlderAttendanceLogSkipsUnknownPins()
        {
            _server.AddDevice("ATT2");
            string idEmployee = _server.AddEmployee(103, "Eva");

            // ATTLOG lines are positional: pin, time, then three more fields. Pin 999 has no
            // employee, so its line must leave no movement.
            _server.Post("cdata?SN=ATT2&table=ATTLOG&Stamp=1&pushver=2.4.1", "103\t2026-12-01 10:00:00\t0\t1\t0\n999\t2026-12-01 10:05:00\t0\t1\t0\n");

            Assert.Equal(1, Count("SELECT * FROM EmployeesMoviments WHERE idEmployees = @p0 AND date = '2026-12-01 10:00:00'", idEmployee));
            Assert.Equal(0, Count("SELECT * FROM EmployeesMoviments WHERE date = '2026-12-01 10:05:00'"));
        }

        [Fact]
        public void TemperatureIsStoredOncePerMomentAndUnknownPinsKeepTheirRecord()
        {
            string idDevice = _server.AddDevice("TEMP");
            string idEmployee = _server.AddEmployee(104, "Ivo");
            string post = "time=2026-12-01 11:00:00\tpin=104\tverifytype=1\tmaskflag=1\ttemperature=36.6\n" +
                "time=2026-12-01 11:01:00\tpin=998\tverifytype=1\tmaskflag=0\ttemperature=37.9\n";

            // Each post carries two lines, but TemperatureRecords must end with 2 rows, not 4,
            // because repeats of the same moment are dropped.
            _server.Post("cdata?SN=TEMP&table=rtlog&pushver=3.1.2", post);
            _server.Post("cdata?SN=TEMP&table=rtlog", post);

            DataTable records = _server.Query("SELECT * FROM TemperatureRecords WHERE idDevices = @p0 ORDER BY date", idDevice);
            Assert.Equal(2, records.Rows.Count);
            Assert.Equal(idEmployee, records.Rows[0]["idEmployees"]);
            Assert.Equal("36.6", records.Rows[0]["temperature"]);
            Assert.Equal("1", records.Rows[0]["mask"]);
            // Unknown pin 998 still gets a record, with idEmployees set to Oids.oidEmployee and
            // the pin kept as text.
            Assert.Equal(AccessUtils.Oids.oidEmployee, records.Rows[1]["idEmployees"]);
            Assert.Equal("998", records.Rows[1]["pin"]);
        }
    }
}
