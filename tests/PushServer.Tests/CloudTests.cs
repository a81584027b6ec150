using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PushServer.Tests
{
    // The program in cloud mode, its databases behind the SQL Server stand-in: two accounts, one turned off
    // and one whose database is missing.
    public class CloudServer : Server
    {
        /// <summary>
        /// Static and fixed once per test run, because StartStandIn is static and must fill this
        /// folder before any instance exists.
        /// </summary>
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "pushserver-sql-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Static for the same reason as Data: it is assigned in StartStandIn, which runs before
        /// the base constructor and can reach no instance field.
        /// </summary>
        private static Process _standIn;

        /// <summary>
        /// Passing false makes Server skip loading schema.sql into its own SQLite file; the
        /// StartStandIn array supplies the cloud keys that are written into the config after
        /// Server's own keys.
        /// </summary>
        public CloudServer() : base(false, StartStandIn())
        {
        }

        public static string Database(string name)
        {
            // For example, Database("account1") gives Data Source=<Data>/account1.db; the base
            // names match the Database= part of the SQL Server connection strings built below.
            return "Data Source=" + Path.Combine(Data, name + ".db");
        }

        private static string[] StartStandIn()
        {
            Directory.CreateDirectory(Data);
            int port = FreePort();
            // Ends in "Database=" so that each use appends a name: cloud for the program's own
            // setting, and account1, account2 or missing for the accounts.
            string connection = "Server=127.0.0.1," + port + ";User ID=pushserver;Password=pushserver;Encrypt=False;Database=";
            QueryFile(Database("cloud"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema-cloud.sql")));
            // Accounts 1 and 2 are active with their own databases. Account 3 has state 0 but
            // reuses account 1's connection, so any row it wrote would show up in Moviments(1).
            // Account 4 is active but names "missing", for which no file is ever created.
            QueryFile(Database("cloud"), "INSERT INTO Accounts (Account_id, state, ConnectionString) VALUES (1, 1, @p0), (2, 1, @p1), (3, 0, @p0), (4, 1, @p2)",
                connection + "account1", connection + "account2", connection + "missing");
            // Maps each cloud serial number to its account; CLOUDn belongs to account n.
            QueryFile(Database("cloud"), "INSERT INTO Devices (Device_id, Account_id) VALUES ('CLOUD1', 1), ('CLOUD2', 2), ('CLOUD3', 3), ('CLOUD4', 4)");
            // Only accounts 1 and 2 get a database. Each gets the shipped schema, a Devices row
            // whose serialNumber matches the cloud row, and employee 401, the pin both posts use.
            for (int account = 1; account <= 2; account++)
            {
                QueryFile(Database("account" + account), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
                QueryFile(Database("account" + account), "INSERT INTO Devices (idDevices, serialNumber) VALUES (@p0, @p1)", "device" + account, "CLOUD" + account);
                QueryFile(Database("account" + account), "INSERT INTO Employees (idEmployees, number, name) VALUES (@p0, 401, 'Ana')", "employee" + account);
            }
            _standIn = Start(AppContext.BaseDirectory, "SqlServer.dll " + port + " " + Data, port);
            return new[] { "UseCloud", "true", "CloudDbConnSQLServer", connection + "cloud" };
        }

        public override void Dispose()
        {
            base.Dispose();
            _standIn.Kill(true);
            _standIn.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    // Each device served from its account's SQL Server database
    public class CloudTests : IClassFixture<CloudServer>
    {
        private readonly CloudServer _server;

        public CloudTests(CloudServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Reads the account's SQLite file directly and returns one "date idDevices;" entry per
        /// movement, ordered by date. For example, "2026-12-01 08:00:00 device1;" carries the
        /// account's own Devices id rather than a cloud id.
        /// </summary>
        private static string Moviments(int account)
        {
            string dates = "";
            foreach (System.Data.DataRow row in Server.QueryFile(CloudServer.Database("account" + account), "SELECT * FROM EmployeesMoviments ORDER BY date").Rows)
                dates += row["date"] + " " + row["idDevices"] + ";";
            return dates;
        }

        [Fact]
        public void EachTerminalsAttendanceLandsInItsOwnAccountsDatabase()
        {
            // Posts one line in each firmware's format: key=value fields for 3.1.2 rtlog, and
            // positional tab-separated fields for 2.4.1 ATTLOG.
            Assert.Equal("OK", _server.Post("cdata?SN=CLOUD1&table=rtlog&pushver=3.1.2", "time=2026-12-01 08:00:00\tpin=401\tverifytype=1\n"));
            Assert.Equal("OK", _server.Post("cdata?SN=CLOUD2&table=ATTLOG&Stamp=1&pushver=2.4.1", "401\t2026-12-01 09:00:00\t0\t1\t0\n"));
            // the account that is turned off serves nothing
            Assert.Equal("", _server.Post("cdata?SN=CLOUD3&table=rtlog&pushver=3.1.2", "time=2026-12-01 10:00:00\tpin=401\tverifytype=1\n"));
            // nor does a database that cannot be opened
            Assert.Equal("", _server.Get("ping?SN=CLOUD4&pushver=3.1.2"));

            // Exactly one entry each; because account 3 shares account 1's connection, this also
            // shows that CLOUD3's post at 10:00 was not stored.
            Assert.Equal("2026-12-01 08:00:00 device1;", Moviments(1));
            Assert.Equal("2026-12-01 09:00:00 device2;", Moviments(2));
        }
    }
}
