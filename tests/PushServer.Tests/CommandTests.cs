/*
 * Checks how queued commands reach a terminal through getrequest, and how devicecmd answers mark
 * them done, for firmware 3 and for older firmware. Commands are inserted into CommandsDevices
 * with createdAt stamps that set their order, and raw lines go into CommandsGRPS. The tests then
 * pull the "C:id:" prefixes out of each getrequest answer and post them back as results, checking
 * status and result. Both tests share one Server and database as an xUnit class fixture, so each
 * uses its own serial number and employee number.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using Xunit;
using Oids = AccessUtils.Oids;

namespace PushServer.Tests
{
    // Queued commands and their results
    public class CommandTests : IClassFixture<Server>
    {
        private readonly Server _server;

        public CommandTests(Server server)
        {
            _server = server;
        }

        /// <summary>
        /// Order becomes the last digit of createdAt: 1 gives 00:00:01 and 3 gives 00:00:03. Only 0
        /// to 9 keep a valid time, because 10 would give 00:00:010.
        /// </summary>
        private string Queue(string idDevice, string type, string command, int order)
        {
            string id = Guid.NewGuid().ToString();
            _server.Execute("INSERT INTO CommandsDevices (idCommandsDevices, idDevices, idCommandsDevicesType, command, createdAt) VALUES (@p0, @p1, @p2, @p3, @p4)",
                id, idDevice, type, command, "2026-01-01 00:00:0" + order);
            return id;
        }

        /// <summary>
        /// Rows[0] throws if no command has that id, so a missing row fails the test there.
        /// </summary>
        private DataRow Command(string id)
        {
            return _server.Query("SELECT * FROM CommandsDevices WHERE idCommandsDevices = @p0", id).Rows[0];
        }

        // an employee with a card, fingerprint, face and palm
        private string AddEnrolledEmployee(int number)
        {
            string idEmployee = _server.AddEmployee(number, "Nuno");
            _server.Execute("UPDATE Employees SET password = '777' WHERE idEmployees = @p0", idEmployee);
            _server.Execute("INSERT INTO RfidCards (idRfidCards, idEmployees, number, active) VALUES (@p0, @p1, '10732264', 1)", Guid.NewGuid().ToString(), idEmployee);
            // Every table gets index 1 and a template made of its first four letters plus "==",
            // that is Fing==, Face== and Palm==. These are the exact Template and Tmp values
            // asserted below.
            foreach (string table in new[] { "FingerPrints", "Faces", "Palms" })
                _server.Execute("INSERT INTO " + table + " (id" + table + ", idEmployees, [index], template, valid) VALUES (@p0, @p1, 1, @p2, 1)",
                    Guid.NewGuid().ToString(), idEmployee, table.Substring(0, 4) + "==");
            return idEmployee;
        }

        [Fact]
        public void Firmware3GetsTheDailyQueryThenItsCommandsAndResultsMarkThemDone()
        {
            // An access device on firmware 3, so the user's door authorization is sent as well.
            string idDevice = _server.AddDevice("CMD3", 0, true);
            string idEmployee = AddEnrolledEmployee(301);
            string idTimeZone = Guid.NewGuid().ToString();
            _server.Execute("INSERT INTO TimeZones (idTimeZones, number) VALUES (@p0, 5)", idTimeZone);
            // The schedule spans 2000 to 2099, so it holds today; its time zone number 5 comes
            // back as AuthorizeTimezoneId=5.
            _server.Execute("INSERT INTO TimeZonesEmployeesSchedules (idTimeZonesEmployeesSchedules, idEmployees, idDevices, idTimeZones, startDate, endDate) " +
                "VALUES (@p0, @p1, @p2, @p3, '2000-01-01 00:00:00', '2099-12-31 23:59:59')", Guid.NewGuid().ToString(), idEmployee, idDevice, idTimeZone);

            // The first getrequest of the day answers only the transaction DATA QUERY and stamps
            // Devices.updatedAt with today. The commands queued next arrive only on the following
            // getrequest.
            string dailyQuery = _server.Get("getrequest?SN=CMD3&pushver=3.1.2");
            Assert.Matches(@"^C:\d+:DATA QUERY tablename=transaction,fielddesc=\*,filter=\*\n$", dailyQuery);
            Assert.Equal(DateTime.Now.Date, Convert.ToDateTime(_server.Query("SELECT updatedAt FROM Devices WHERE idDevices = @p0", idDevice).Rows[0][0]).Date);

            string sendUser = Queue(idDevice, Oids.oidCommandsSendUser, "301|true|true|true|true|true|1|2|true", 1);
            // GetStatus is not sent. It is given status 1 and the message asserted below without
            // any answer from the terminal.
            string unsupported = Queue(idDevice, Oids.oidCommandsGetStatus, "", 2);
            string restart = Queue(idDevice, Oids.oidCommandsRestart, "", 3);
            // This request carries no pushver, yet the commands still arrive in firmware 3 format.
            string commands = _server.Get("getrequest?SN=CMD3");

            Assert.Contains(":DATA UPDATE user CardNo=10732264\tPin=301\tPassword=777\tGroup=0\tStartTime=0\tEndTime=0\tName=Nuno\tPrivilege=1\n", commands);
            Assert.Contains(":DATA UPDATE templatev10 Pin=301\tFingerID=1\tValid=1\tTemplate=Fing==\n", commands);
            Assert.Contains(":DATA UPDATE biodata Pin=301\tNo=0\tIndex=1\tValid=1\tDuress=0\tType=9\tMajorVer=58\tMinorVer=10\tFormat=0\tTmp=Face==\n", commands);
            Assert.Contains("\tType=8\tIndex=1\tValid=1\tDuress=0\tMajorVer=12\tMinorVer=0\tFormat=0\tTmp=Palm==\n", commands);
            Assert.Contains(":DATA UPDATE userauthorize Pin=301\tAuthorizeTimezoneId=5\tAuthorizeDoorId=2\n", commands);
            Assert.Contains(":CONTROL DEVICE 03000000\n", commands);
            Assert.Equal(1L, Command(unsupported)["status"]);
            Assert.Equal("Terminal em ADMS, função não suportada", Command(unsupported)["message"]);

            // the answer to the daily query leaves the queued commands waiting
            _server.Post("devicecmd?SN=CMD3", "ID=" + Regex.Match(dailyQuery, @"C:(\d+):").Groups[1].Value + "&Return=0&CMD=DATA\n");
            // Answering the daily query's id left the user command at status 0, because ids are
            // matched per command.
            Assert.Equal(0L, Command(sendUser)["status"]);
            // The id in front of "DATA UPDATE user" belongs to sendUser. Its answer sets status 1
            // and stores the answer line, without its newline, as result.
            string userId = Regex.Match(commands, @"C:(\d+):DATA UPDATE user ").Groups[1].Value;
            _server.Post("devicecmd?SN=CMD3", "ID=" + userId + "&Return=0&CMD=DATA\n");

            Assert.Equal(1L, Command(sendUser)["status"]);
            Assert.Equal("ID=" + userId + "&Return=0&CMD=DATA", Command(sendUser)["result"]);
            // The restart was sent but never answered, so it stays at 0.
            Assert.Equal(0L, Command(restart)["status"]);
        }

        [Fact]
        public void DeviceNotInDevicesIsAnsweredOk()
        {
            // An unknown serial number still gets "OK", while a blank one gets no answer at all
            // (see LinkTests).
            Assert.Equal("OK", _server.Get("getrequest?SN=NODEV&pushver=2.4.1"));
        }

        [Fact]
        public void OlderFirmwareGetsItsCommandsFormattedThenItsRawLines()
        {
            string idDevice = _server.AddDevice("CMD2");
            AddEnrolledEmployee(302);
            // Setting updatedAt to now skips the daily query, so the first getrequest already
            // carries the queued commands.
            _server.Execute("UPDATE Devices SET updatedAt = @p0 WHERE idDevices = @p1", DateTime.Now, idDevice);
            string raw = Guid.NewGuid().ToString();
            string rawLater = Guid.NewGuid().ToString();
            // Two raw lines, INFO before LOG by createdAt. The assertions below show they are held
            // back until the queued commands have been answered.
            _server.Execute("INSERT INTO CommandsGRPS (idCommandsGRPS, serialNumber, Command, createdAt) VALUES (@p0, 'CMD2', 'INFO', '2026-01-01 00:00:01'), " +
                "(@p1, 'CMD2', 'LOG', '2026-01-01 00:00:02')", raw, rawLater);
            string sendUser = Queue(idDevice, Oids.oidCommandsSendUser, "302|false|true|false|false|false|0|0|false", 1);
            string clearLog = Queue(idDevice, Oids.oidCommandsDeleteMovements, "", 2);
            Queue(idDevice, Oids.oidCommandsDeleteUsers, "302", 3);

            // The expected answer holds only the three queued commands, in createdAt order, each
            // under an ID6-prefixed id.
            string commands = _server.Get("getrequest?SN=CMD2&pushver=2.4.1");

            Assert.Matches(@"^C:(ID6\d+):DATA UPDATE USERINFO PIN=302\tName=Nuno\tPri=0\tPasswd=\tCard=\[E8C2A3\]\tGrp=0\tTZ=1\nC:(ID6\d+):CLEAR LOG\nC:(ID6\d+):DELETE USERINFO PIN =302\n$", commands);

            MatchCollection ids = Regex.Matches(commands, @"C:(ID6\d+):");
            // Two answers go in one body, one per line; both commands are expected to be marked
            // done.
            _server.Post("devicecmd?SN=CMD2", "ID=" + ids[0].Groups[1].Value + "&Return=0&CMD=DATA\nID=" + ids[1].Groups[1].Value + "&Return=0&CMD=CLEAR\n");
            Assert.Equal(1L, Command(sendUser)["status"]);
            Assert.Equal(1L, Command(clearLog)["status"]);

            // Once the queued commands are answered, the next getrequest carries the raw
            // CommandsGRPS lines in createdAt order.
            string rawLines = _server.Get("getrequest?SN=CMD2");
            Assert.Matches(@"^C:(ID6\d+):INFO\nC:(ID6\d+):LOG\n$", rawLines);
            string infoAnswer = "ID=" + Regex.Match(rawLines, @"C:(ID6\d+):").Groups[1].Value + "&Return=0&CMD=INFO";
            _server.Post("devicecmd?SN=CMD2", infoAnswer + "\n");
            // Only INFO is answered here, so LOG stays pending for the next request.
            Assert.Equal(1L, _server.Query("SELECT status FROM CommandsGRPS WHERE idCommandsGRPS = @p0", raw).Rows[0][0]);

            // the line still waiting is sent again under an id of its own, so its answer leaves the first one's alone
            string laterLines = _server.Get("getrequest?SN=CMD2");
            Assert.Matches(@"^C:(ID6\d+):LOG\n$", laterLines);
            _server.Post("devicecmd?SN=CMD2", "ID=" + Regex.Match(laterLines, @"C:(ID6\d+):").Groups[1].Value + "&Return=0&CMD=LOG\n");
            // The result for INFO still holds its own answer; the answer to LOG under its new id
            // went only to the LOG row.
            Assert.Equal(infoAnswer, _server.Query("SELECT result FROM CommandsGRPS WHERE idCommandsGRPS = @p0", raw).Rows[0][0]);
            Assert.Equal(1L, _server.Query("SELECT status FROM CommandsGRPS WHERE idCommandsGRPS = @p0", rawLater).Rows[0][0]);
        }
    }
}
