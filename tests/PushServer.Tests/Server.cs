/*
 * Runs the built push server as a child process and talks to it over raw TCP the way a terminal
 * does. The constructor copies the build output into a fresh temporary folder and picks a free
 * port. It then rewrites appSettings in PushServer.dll.config, loads schema.sql into pushserver.db
 * when SQLite is used, and starts dotnet PushServer.dll once everything is in place. Get and Post
 * send hand-written HTTP under /iclock/ and return the answer body. Query and Execute open the
 * same database file directly to seed and check rows. Each xUnit test class gets one instance, and
 * Dispose kills the process tree and deletes the folder.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Microsoft.Data.Sqlite;

namespace PushServer.Tests
{
    // The program as the README starts it, in a folder of its own with a SQLite database made from the
    // shipped schema; requests are sent as a terminal sends them.
    public class Server : IDisposable
    {
        /// <summary>
        /// An instance field, so every Server, including each CloudServer, gets its own folder and
        /// database file.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pushserver-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process _process;

        public Server() : this(true) { }

        protected Server(bool useSqlLite, params string[] settings)
        {
            Directory.CreateDirectory(Folder);
            // Only top-level files are copied; the runtimes subfolder is linked instead of copied
            // below.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            Directory.CreateSymbolicLink(Path.Combine(Folder, "runtimes"), Path.Combine(AppContext.BaseDirectory, "runtimes"));

            Port = FreePort();

            string config = Path.Combine(Folder, "PushServer.dll.config");
            XmlDocument xml = new XmlDocument();
            xml.Load(config);
            // Keys and values alternate, with the subclass settings appended after the base ones.
            // Every key must already exist as an add element in the config, or SelectSingleNode
            // returns null and the cast throws; an odd count overruns the array.
            string[] values = new[] { "ServerPort", Port.ToString(), "UseSQLLite", useSqlLite.ToString(), "SQLLiteConn", ConnectionString }.Concat(settings).ToArray();
            for (int i = 0; i < values.Length; i += 2)
                ((XmlElement)xml.SelectSingleNode("//add[@key='" + values[i] + "']")).SetAttribute("value", values[i + 1]);
            xml.Save(config);
            // The whole schema file runs as one command text against pushserver.db before the
            // program starts.
            if (useSqlLite)
                Execute(File.ReadAllText(Path.Combine(Folder, "schema.sql")));

            // Started last, so the program reads the rewritten config and finds the schema already
            // in place.
            _process = Start(Folder, "PushServer.dll", Port);
        }

        /// <summary>
        /// Binding port 0 lets the operating system choose a free port. The listener is stopped
        /// before returning, so the program can bind that port itself.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // a program of the build, once it listens on its port
        public static Process Start(string folder, string arguments, int port)
        {
            // Both outputs are redirected and drained by empty handlers, so a chatty child never
            // blocks on a full pipe.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", arguments) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            Process process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Tries 0 to 99 each sleep 200 ms after a refused connection, about 20 s in all. On
            // try 100 the exception filter is false and the SocketException reaches the caller.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    // The connection is opened and closed at once; success only shows that the
                    // port is listening.
                    using (new TcpClient("127.0.0.1", port)) { }
                    return process;
                }
                catch (SocketException) when (tries < 100)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        public string ConnectionString
        {
            get { return "Data Source=" + Path.Combine(Folder, "pushserver.db"); }
        }

        public DataTable Query(string sql, params object[] values)
        {
            return QueryFile(ConnectionString, sql, values);
        }

        public static DataTable QueryFile(string connectionString, string sql, params object[] values)
        {
            using (SqliteConnection conn = new SqliteConnection(connectionString))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                DataTable table = new DataTable();
                table.Load(cmd.ExecuteReader());
                return table;
            }
        }

        public void Execute(string sql, params object[] values)
        {
            Query(sql, values);
        }

        /// <summary>
        /// Defaults to time zone 0 and a non-access device; the new row's id is returned so tests
        /// can match it against stored rows.
        /// </summary>
        public string AddDevice(string serialNumber, int timeZone = 0, bool isAccessDevice = false)
        {
            string id = Guid.NewGuid().ToString();
            Execute("INSERT INTO Devices (idDevices, serialNumber, deviceTimeZone, isAccessDevice) VALUES (@p0, @p1, @p2, @p3)", id, serialNumber, timeZone, isAccessDevice);
            return id;
        }

        public string AddEmployee(int number, string name)
        {
            string id = Guid.NewGuid().ToString();
            Execute("INSERT INTO Employees (idEmployees, number, name) VALUES (@p0, @p1, @p2)", id, number, name);
            return id;
        }

        public string Get(string pathAndQuery)
        {
            return Send("GET /iclock/" + pathAndQuery + " HTTP/1.1\r\nHost: 127.0.0.1\r\nUser-Agent: iClock Proxy/1.09\r\nAccept: */*\r\n\r\n");
        }

        // five headers before the body, as the terminals send; the parts of a body come a second and a half apart
        public string Post(string pathAndQuery, params string[] body)
        {
            // The header is prepended to body[0] in place, so it goes out with the first write.
            // Content-Length counts the characters of all parts before the header is added, and
            // ASCII makes that equal to the byte count. For example, parts of 40 and 42 characters
            // give Content-Length: 82.
            body[0] = "POST /iclock/" + pathAndQuery + " HTTP/1.1\r\nHost: 127.0.0.1\r\nUser-Agent: iClock Proxy/1.09\r\nAccept: */*\r\n" +
                "Content-Type: text/plain\r\nContent-Length: " + string.Concat(body).Length + "\r\n\r\n" + body[0];
            return Send(body);
        }

        // the body of the answer; "" when the server closes without answering, null when it leaves the connection open
        private string Send(params string[] parts)
        {
            // Every request uses a new connection, and the answer is read until the server closes
            // it.
            using (TcpClient client = new TcpClient("127.0.0.1", Port))
            {
                // If the server keeps the connection open, the read fails after 20 s with an
                // IOException, and Send returns null.
                client.ReceiveTimeout = 20000;
                NetworkStream stream = client.GetStream();
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0)
                        System.Threading.Thread.Sleep(1500);
                    byte[] bytes = Encoding.ASCII.GetBytes(parts[i]);
                    stream.Write(bytes, 0, bytes.Length);
                }
                MemoryStream answer = new MemoryStream();
                try
                {
                    stream.CopyTo(answer);
                }
                catch (IOException)
                {
                    return null;
                }
                string text = Encoding.ASCII.GetString(answer.ToArray());
                // Everything up to and including the first blank line is cut off; for example,
                // "HTTP/1.1 200 OK\r\n...\r\n\r\nOK" gives "OK".
                return text == "" ? text : text.Substring(text.IndexOf("\r\n\r\n") + 4);
            }
        }

        public virtual void Dispose()
        {
            // Kill(true) ends the whole process tree. WaitForExit comes before the delete, so the
            // program no longer holds files in the folder.
            _process.Kill(true);
            _process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
