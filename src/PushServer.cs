/*
 * Runs a blocking TCP accept loop for push-style terminals and handles each connection on a
 * thread-pool worker. Each worker reads one HTTP-like request, takes the device serial from its
 * SN= value, and dispatches on a URL fragment to handlers that either parse tab-separated records
 * into the per-device database or build command text for the device. Per-device state is cached in
 * three concurrent dictionaries keyed by serial number: database access, the device's own row, and
 * firmware version. ThreadProc fills them in that order before any handler reads them. Outgoing
 * commands take numbers from one shared counter and are remembered as "number:id" entries, so that
 * devicecmd replies can mark the matching database command as done; both paths run under a lock on
 * that list. Replies are a header built by SendHeader followed by body bytes sent through
 * SendToBrowser.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Timers;

using System.Net.NetworkInformation;




namespace PushServer
{
    /// <summary>
    /// Holds one listener plus caches shared by every worker thread. A request's serial number is
    /// the key into all three dictionaries, so a handler can assume the database entry exists once
    /// ThreadProc has passed its database-setup step.
    /// </summary>
    public class PushServer
    {
        /// <summary>
        /// Created and started in startService. stopService stops it, which is what unblocks the
        /// pending AcceptSocket call.
        /// </summary>
        private TcpListener serverSocket;
        /// <summary>
        /// Shared across all devices and threads. getrequestProcess appends entries of the form
        /// "commandNumber:idCommand", or "number:" with an empty id for reboot and daily log
        /// queries. devicecmdProcess matches device replies against these entries by prefix. Every
        /// access in this class happens inside lock(_commandSendToDevice).
        /// </summary>
        private List<string> _commandSendToDevice = new List<string>();
        /// <summary>
        /// Incremented before each use, so the first command number handed out after start is 2. It
        /// is only changed inside the lock on _commandSendToDevice, so numbers stay unique across
        /// concurrent getrequest calls.
        /// </summary>
        private int _commandCount = 1;
        /// <summary>
        /// Milliseconds WaitForPostData sleeps before the first Receive. startService resets it to
        /// 1000.
        /// </summary>
        private int timeSleep = 1000;
        /// <summary>
        /// getrequestProcess compares this with the current "HH:mm". startService sets it to empty,
        /// and with an empty value the reboot branch is skipped.
        /// </summary>
        private string rebootTime = "";
        /// <summary>
        /// Searched with Contains for the requesting serial when deciding on a scheduled reboot, so
        /// this can hold several serials in one string.
        /// </summary>
        private string serialNumberDevice = "";
        /// <summary>
        /// Port passed to the constructor. The listener binds to it on every interface.
        /// </summary>
        private int _serverPort;
        /// <summary>
        /// Serial number to firmware version text, for example "2.4.1". It is filled once per
        /// device per run and read to choose between the pre-3 and 3+ command dialects.
        /// </summary>
        private ConcurrentDictionary<string, string> dictionaryDeviceVersion;
        /// <summary>
        /// Serial number to the device's database row set. Every entry added in this class has at
        /// least one row, so Rows[0] is safe on any cached value.
        /// </summary>
        private ConcurrentDictionary<string, DataTable> dictionaryDeviceInformation;
        /// <summary>
        /// Serial number to the Queries object used for all database work of that device. Once
        /// added it is never replaced, so a device keeps its first connection string until the
        /// service restarts.
        /// </summary>
        private ConcurrentDictionary<string, DataLayer.Queries> dictionaryDeviceDatabase;
        /// <summary>
        /// Maps Device_id to a connection string. It is only created and filled when the UseCloud
        /// setting is true, and is only read under the same setting.
        /// </summary>
        private Hashtable devicesConnections;
        public PushServer(int serverPort)
        {
            // Only the port is stored here. The listener and the caches are created in
            // startService.
            this._serverPort = serverPort;

        }

        /// <summary>
        /// Read-only view of the port given to the constructor.
        /// </summary>
        public int ServerPort
        {
            get { return _serverPort; }
        }

        /// <summary>
        /// Blocks the calling thread until Working becomes false, so callers run it on a dedicated
        /// thread and end it with stopService.
        /// </summary>
        public void startService()
        {
            // server port
            serverSocket = new TcpListener(IPAddress.Any, _serverPort);
            // Start must run before AcceptSocket. It throws if the port is already in use, and
            // that exception leaves this method.
            serverSocket.Start();
            AccessUtils.AccessUtils.LogPush.Debug("Server Started");

            // All three caches are rebuilt on each start, so device information, connections and
            // versions are read again after a restart.
            dictionaryDeviceVersion = new ConcurrentDictionary<string, string>();
            dictionaryDeviceInformation = new ConcurrentDictionary<string, DataTable>();
            dictionaryDeviceDatabase = new ConcurrentDictionary<string, DataLayer.Queries>();

            timeSleep = 1000;
            rebootTime = "";
            serialNumberDevice = "";

            // When the UseCloud key is missing, AppSettings yields null and
            // Convert.ToBoolean(null) gives false, so the cloud branch is skipped.
            if (Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["UseCloud"]))
            {                   
                AccessUtils.AccessUtils.LogPush.Debug("useCloud");
                devicesConnections = new Hashtable();

                // Returns null on any database error. In that case no device has a cloud
                // connection, and every device is ignored later in ThreadProc.
                DataTable connectionsTable = GetDevicesConnections();
                if(connectionsTable != null)
                {
                    if (connectionsTable.Rows.Count > 0)
                    {
                        for (int i = 0; i < connectionsTable.Rows.Count; i++)
                        {
                            // Hashtable.Add throws on a duplicate key. A Device_id that appears
                            // twice in the query result would end startService with an exception
                            // before the accept loop starts.
                            devicesConnections.Add(connectionsTable.Rows[i]["Device_id"].ToString(), connectionsTable.Rows[i]["ConnectionString"].ToString());
                            AccessUtils.AccessUtils.LogPush.Debug("Connection loaded for device: " + connectionsTable.Rows[i]["Device_id"].ToString());
                        }
                    }
                }                
            }

            // Working is static and volatile, so stopService on any instance ends this loop, and
            // the change is seen without a lock.
            while (Working)
            {
                Socket remoteSocket = null;
                try
                {
                    // Blocks until a device connects. After stopService stops the listener, this
                    // call throws, the catch logs it, and the loop re-checks Working and exits.
                    remoteSocket = serverSocket.AcceptSocket();
                    // Sleeps before handing off each socket, which also caps accepting at roughly
                    // ten connections per second.
                    System.Threading.Thread.Sleep(100);
                    // Each connection is served on a pool thread. Workers run concurrently and
                    // share the dictionaries and the command list.
                    System.Threading.ThreadPool.QueueUserWorkItem(ThreadProc, remoteSocket);
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.LogPush.Debug("Error: " + ex.ToString());
                }
            }
            // Stops the listener a second time, since the loop can also end without stopService
            // having run, then clears the reference.
            serverSocket.Stop();
            serverSocket = null;

            AccessUtils.AccessUtils.LogPush.Debug(" >> exit");
        }


        /// <summary>
        /// Requires startService to have created the listener first. If it has not, serverSocket is
        /// null and Stop throws.
        /// </summary>
        public void stopService()
        {
            // Clear the flag before Stop, so that when AcceptSocket throws the loop sees false and
            // exits instead of accepting again.
            Working = false;
            serverSocket.Stop();
        }

        private static volatile bool Working = true;

        /// <summary>
        /// Returns false for every address; the ip argument is not read.
        /// </summary>
        public bool checkConnect(string ip)
        {
            return false;
        }
        // This Method is Executed by the new Thread

        private void ThreadProc(Object obj)
        {
            // The remote endpoint is captured before the try, because UpdateDeviceInformation
            // later needs the device address even if parts of the request fail.
            var remoteSocket = (Socket)obj;
            IPEndPoint ep = (IPEndPoint)remoteSocket.RemoteEndPoint;
            try
            {
                AccessUtils.AccessUtils.LogPush.Debug("Start Thread");

                // Sleeps timeSleep milliseconds before the first read, so more of the request has
                // arrived when Receive is called.
                WaitForPostData();

                // max size of package, maybe its to low
                byte[] bReceive = new byte[1024 * 1024 * 2];
                // First read into a 2 MiB buffer. i is the number of bytes received so far, and a
                // body larger than the buffer is cut at its end.
                int i = remoteSocket.Receive(bReceive);
                // a large post comes in several segments: read on until the body of its Content-Length is in
                string sHeader = Encoding.ASCII.GetString(bReceive, 0, i);
                // Looks for the Content-Length header anywhere in the first segment, ignoring
                // case, to learn how many body bytes are still coming.
                Match contentLength = Regex.Match(sHeader, "Content-Length: *(\\d+)", RegexOptions.IgnoreCase);
                // Position of the blank line that ends the headers. The body starts four
                // characters later.
                int headerEnd = sHeader.IndexOf("\r\n\r\n");
                if (headerEnd > 0 && contentLength.Success)
                {
                    // Expected total is header end plus 4 plus the body length, capped at the
                    // buffer size. Example: headerEnd 200 and Content-Length 1000 give total 1204.
                    // When the first read already reached 1204 bytes, the loop below does not run.
                    int total = (int)Math.Min(headerEnd + 4 + Convert.ToInt64(contentLength.Groups[1].Value), bReceive.Length);
                    int received = i;
                    // Reads on until total is reached. It stops early when Receive returns 0
                    // because the device closed its side.
                    while (i < total && received > 0)
                    {
                        received = remoteSocket.Receive(bReceive, i, total - i, SocketFlags.None);
                        i += received;
                    }
                }
                // Decodes the whole buffer, including unused zero bytes. ASCII turns bytes above
                // 127 into '?', which affects any non-ASCII text in names.
                string strReceive = Encoding.ASCII.GetString(bReceive);
                // Strips the trailing NUL characters left from the unused part of the buffer, so
                // string searches and splits see only received text.
                strReceive = strReceive.Replace("\0", string.Empty);
                AccessUtils.AccessUtils.LogPush.Debug("strReceive: " + strReceive);
                // Takes the 8 characters at the first "HTTP" found from index 1, such as
                // "HTTP/1.1", and echoes them in the reply status line. If no "HTTP" is present,
                // IndexOf returns -1, Substring throws, and the outer catch ends the request.
                string sHttpVersion = strReceive.Substring(strReceive.IndexOf("HTTP", 1), 8);
                string sMimeType1 = "text/plain";


                // Photo uploads get "OK" straight away, before any serial lookup or database
                // access.
                if (strReceive.Contains("table=ATTPHOTO")) // ignore attphot
                {
                    AccessUtils.AccessUtils.LogPush.Debug("ignore ATTPHOTO");
                    // Replies are encoded as gb2312, the same encoding SendHeader uses. The length
                    // passed to SendHeader is this byte count.
                    byte[] bSendData = Encoding.GetEncoding("gb2312").GetBytes("OK");
                    var length = bSendData.Length;

                    SendHeader(sHttpVersion, sMimeType1, length, " 200 OK", ref remoteSocket);
                    SendToBrowser(bSendData, ref remoteSocket);

                    remoteSocket.Close();
                    return;

                }


                string serialNumber = null;
                // Takes the text after the first "SN=". If "SN=" is absent, IndexOf gives -1 and
                // the text starts at index 2 of the request instead.
                string serialNumberText = strReceive.Substring(strReceive.IndexOf("SN=") + 3);
                // Cuts at the first '&' or space. Example: "SN=ABC123&options=all HTTP/1.1" yields
                // "ABC123".
                getnumberWithChars(serialNumberText, ref serialNumber);
                // An empty serial ends the request with no reply. The finally block still closes
                // the socket.
                if (serialNumber == "")
                {
                    AccessUtils.AccessUtils.LogPush.Debug("Blank serial number: " + serialNumber);
                    // ignore GPRS blank serial number devices
                    return;
                }

                AccessUtils.AccessUtils.LogPush.Debug("serialnumber: " + serialNumber);


                // First request from a device builds its database access. If two first requests
                // race, both may build a DataLayer, but TryAdd keeps only one and the other is
                // dropped.
                if (!dictionaryDeviceDatabase.ContainsKey(serialNumber))
                {
                    // Local connection string used when neither cloud nor SQLite mode applies.
                    string dbConnstr = System.Configuration.ConfigurationManager.ConnectionStrings["MyDbConnSQLServer"].ToString();

                    if (Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["UseCloud"]))
                    {
                        // Hashtable returns null for an unknown key, and Convert.ToString(null)
                        // gives "". The empty-string test therefore catches serials missing from
                        // the cloud list.
                        dbConnstr = Convert.ToString(devicesConnections[serialNumber]);
                        if (dbConnstr == "")
                        {
                            AccessUtils.AccessUtils.LogPush.Debug("SerialNumber does not exists in database of cloud. Ignore device: " + serialNumber);
                            return;
                        }
                        
                        
                    }

                    bool webservice = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["WebService"]);
                    bool usesqlLite = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["UseSQLLite"]);

                    // SQLite mode overrides both the local and the cloud connection string.
                    if (usesqlLite)
                    {
                        dbConnstr = System.Configuration.ConfigurationManager.AppSettings["SQLLiteConn"].ToString();
                    }

                    // ToString on a missing key throws here. That ends the request before any
                    // database object is cached.
                    string webserviceIp = System.Configuration.ConfigurationManager.AppSettings["webServiceIp"].ToString();

                    DataLayer.DataLayer dalNew = new DataLayer.DataLayer(dbConnstr, webservice, webserviceIp, usesqlLite, true);
                    

                    AccessUtils.AccessUtils.LogPush.Debug("Add database connection for device: " + serialNumber);
                    // From this point every later step for this request can index
                    // dictionaryDeviceDatabase[serialNumber] without a lookup failure.
                    dictionaryDeviceDatabase.TryAdd(serialNumber, new DataLayer.Queries(dalNew));

                }
                else
                {
                    AccessUtils.AccessUtils.LogPush.Debug("Device contains database information: " + serialNumber);
                }

                // add device information to do not make a request every time
                if (!dictionaryDeviceInformation.ContainsKey(serialNumber))
                {
                    AccessUtils.AccessUtils.LogPush.Debug("No device information for device: " + serialNumber);

                    if (dictionaryDeviceDatabase.ContainsKey(serialNumber))
                    {
                        // When the lookup returns no rows, nothing is cached, so the next request
                        // from this device tries the lookup again.
                        DataTable dtDevice = dictionaryDeviceDatabase[serialNumber].GetDevicesBySerialNumber(serialNumber);
                        if (dtDevice != null && dtDevice.Rows.Count > 0)
                        {
                            AccessUtils.AccessUtils.LogPush.Debug("Add device information for device: " + serialNumber);
                            dictionaryDeviceInformation.TryAdd(serialNumber, dtDevice);
                        }
                        else
                        {
                            AccessUtils.AccessUtils.LogPush.Debug("Error getting device from database: " + serialNumber);

                        }
                    }                    
                    else
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("Device does not contains device database: " + serialNumber);
                    }
                }
                else
                {
                    AccessUtils.AccessUtils.LogPush.Debug("Device contains device information: " + serialNumber);
                }


                // The version is resolved once per device per run. A later request with a
                // different pushver value does not change the cached one.
                if (!dictionaryDeviceVersion.ContainsKey(serialNumber))
                {
                    try
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("device not contain version: " + serialNumber);
                        // Requests that carry pushver= take priority over the database column.
                        if (strReceive.Contains("pushver"))
                        {
                            AccessUtils.AccessUtils.LogPush.Debug("Get version from string: " + serialNumber);
                            // Reads up to the next '&' or space. Example:
                            // "pushver=2.4.1&language=83" gives "2.4.1".
                            dictionaryDeviceVersion.TryAdd(serialNumber, (strReceive.Substring(strReceive.IndexOf("pushver=") + 8)).Split('&')[0].Split(' ')[0]);
                        }
                        else
                        {
                            AccessUtils.AccessUtils.LogPush.Debug("Get version from database: " + serialNumber);
                            if (dictionaryDeviceDatabase.ContainsKey(serialNumber))
                            {
                                if (dictionaryDeviceInformation.ContainsKey(serialNumber))
                                {
                                    // Falls back to the pushVersion column of the cached device
                                    // row. That column may be empty, which leaves the flag at its
                                    // default below.
                                    dictionaryDeviceVersion.TryAdd(serialNumber, dictionaryDeviceInformation[serialNumber].Rows[0]["pushVersion"].ToString());
                                }
                                else
                                {
                                    AccessUtils.AccessUtils.LogPush.Debug("No device information: " + serialNumber);
                                }
                            }
                            else
                            {
                                AccessUtils.AccessUtils.LogPush.Debug("No database connection: " + serialNumber);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("Error geting push server: " + ex.Message, ex);
                    }
                }

                // Defaults to the 3+ dialect. It stays true when the version is unknown, empty, or
                // not numeric.
                bool pushVersionEqualOrGreaterTo3 = true;
                if (dictionaryDeviceVersion.ContainsKey(serialNumber) && dictionaryDeviceVersion[serialNumber] != "")
                {
                    try
                    {
                        // Only the major number counts. "2.4.1" gives 2, so the flag is false;
                        // "3.1.2" gives 3, so it stays true. A non-numeric major part throws, the
                        // catch logs it, and the flag keeps true.
                        if (Convert.ToInt32(dictionaryDeviceVersion[serialNumber].Split('.')[0]) < 3)
                            pushVersionEqualOrGreaterTo3 = false;
                        else
                            pushVersionEqualOrGreaterTo3 = true;
                    }
                    catch (Exception ex)
                    {

                        AccessUtils.AccessUtils.LogPush.Debug("Error geting push server: " + ex.Message, ex);

                    }

                }
                else
                {
                    // pushVersionEqualOrGreaterTo3 keeps its initial value of true on this path.
                    AccessUtils.AccessUtils.LogPush.Debug("Not possible detect firmware version, assume old");
                }




                // Stores the device address and version on every request. A result of -1 ends the
                // request with no reply, before any handler runs.
                if (dictionaryDeviceDatabase[serialNumber].UpdateDeviceInformation(serialNumber, ep.Address.ToString(), dictionaryDeviceVersion.ContainsKey(serialNumber) ? dictionaryDeviceVersion[serialNumber] : "") == -1)
                {
                    AccessUtils.AccessUtils.LogPush.Debug("Cannot open database connection. Check if the data is correct.");
                    return;
                }


                // Dispatches on the first fragment found; its position must be greater than 0,
                // which holds because the request line starts with the method. A request matching
                // none of these gets no reply, and the finally block closes the socket.
                if (strReceive.IndexOf("ping?") > 0)
                {
                    AccessUtils.AccessUtils.LogPush.Debug("ping");
                    SendOk(sHttpVersion, sMimeType1, ref remoteSocket, serialNumber);

                }
                else if (strReceive.IndexOf("registry?") > 0)
                {
                    AccessUtils.AccessUtils.LogPush.Debug("registry");
                    RegisterDevice(sHttpVersion, sMimeType1, ref remoteSocket, serialNumber);
                }
                else if (strReceive.IndexOf("push?") > 0)
                {
                    AccessUtils.AccessUtils.LogPush.Debug("push");
                    // Answers with the fixed options block from SendHeaderFirmware3.
                    SendHeaderFirmware3(sHttpVersion, sMimeType1, ref remoteSocket);

                }
                else if (strReceive.IndexOf("querydata?") > 0)
                {
                    AccessUtils.AccessUtils.LogPush.Debug("querydata");
                    ProcessQueryData(sHttpVersion, sMimeType1, strReceive, ref remoteSocket, serialNumber);
                }

                else if (strReceive.IndexOf("cdata?") > 0)
                {
                    AccessUtils.AccessUtils.LogPush.Debug("cdata");
                    cdataProcess(sHttpVersion, sMimeType1, strReceive, ref remoteSocket, serialNumber, pushVersionEqualOrGreaterTo3);
                }
                else if (strReceive.IndexOf("getrequest?") > 0)
                {
                    AccessUtils.AccessUtils.LogPush.Debug("getrequest");
                    // The lock serializes command numbering and list access against concurrent
                    // getrequest and devicecmd workers, including those of other devices.
                    lock (_commandSendToDevice)
                        getrequestProcess(sHttpVersion, sMimeType1, ref remoteSocket, serialNumber, pushVersionEqualOrGreaterTo3);

                }
                else if (strReceive.IndexOf("devicecmd?") > 0)
                {
                    AccessUtils.AccessUtils.LogPush.Debug("devicecmd");
                    // The raw byte buffer is passed, not strReceive, so devicecmdProcess decodes
                    // the request again itself.
                    lock (_commandSendToDevice)
                        devicecmdProcess(bReceive, serialNumber);
                    // The OK is sent even when no reply line matched a sent command or the update
                    // failed.
                    SendOk(sHttpVersion, sMimeType1, ref remoteSocket, serialNumber);


                }
                else if (strReceive.IndexOf("fdata?") > 0)
                {
                    AccessUtils.AccessUtils.LogPush.Debug("fdata");
                    // Data on this path is acknowledged without being stored.
                    SendOk(sHttpVersion, sMimeType1, ref remoteSocket, serialNumber);
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing or a handler ends here. Handlers that had not replied
                // yet send nothing before the socket closes.
                AccessUtils.AccessUtils.LogPush.Debug("Error in Thread: " + ex.Message, ex);
            }
            finally
            {
                // Runs on every path, including the early returns. Handlers that already closed
                // the socket are closed a second time here.
                remoteSocket.Close();
            }
        }

        /// <summary>
        /// Loads the device-to-connection mapping from the cloud database. Rows come only from
        /// accounts with state &gt; 0, joined on Account_id. startService reads the Device_id and
        /// ConnectionString columns of the result.
        /// </summary>
        public DataTable GetDevicesConnections()
        {
            try
            {
                DataSet ds = null;

                // A missing CloudDbConnSQLServer setting makes ToString throw; the catch below
                // turns that into a null result.
                using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationManager.AppSettings["CloudDbConnSQLServer"].ToString()))
                {
                    // SqlHelper runs the query through the given connection; the using block
                    // disposes the connection afterwards.
                    ds = Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteDataset(conn, CommandType.Text, "SELECT * FROM Devices d, Accounts a WHERE a.state > 0 AND d.Account_id = a.Account_id ");
                }
                if (ds != null)
                {
                    if (ds.Tables.Count > 0)
                    {
                        return ds.Tables[0];
                    }

                }

            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Debug("GetDevicesConnections: " + ex.Message, ex);

            }

            // Reached on error or when no table came back. Callers must handle null.
            return null;


        }


        #region POST CONNECTION

        // when tfs connectes to automatically pushing information
        // as the device pass charset=ISO8859-1 its not a legal html post, but it works
        private void RegisterDevice(string sHttpVersion, string sMimeType1, ref Socket remoteSocket, string serialNumber)
        {
            // A fixed RegistryCode value, the same for every serial number. The device receives it
            // as the whole reply body.
            string cmdstring = @"RegistryCode=Uy47fxftP3 ";
            AccessUtils.AccessUtils.LogPush.Debug("send to " + serialNumber + " cmdstring: " + cmdstring);
            byte[] bSendData = Encoding.GetEncoding("gb2312").GetBytes(cmdstring);

            int length = bSendData.Length;

            SendHeader(sHttpVersion, sMimeType1, length, " 200 OK", ref remoteSocket);
            SendToBrowser(bSendData, ref remoteSocket);

            remoteSocket.Close();
        }


        // when tfs connectes to automatically pushing information
        // as the device pass charset=ISO8859-1 its not a legal html post, but it works
        private void SendOk(string sHttpVersion, string sMimeType1, ref Socket remoteSocket, string serialNumber)
        {
            // Shared acknowledgement body for ping, devicecmd and fdata requests.
            string cmdstring = @"OK";
            byte[] bSendData = Encoding.GetEncoding("gb2312").GetBytes(cmdstring);

            int length = bSendData.Length;

            SendHeader(sHttpVersion, sMimeType1, length, " 200 OK", ref remoteSocket);
            SendToBrowser(bSendData, ref remoteSocket);

            remoteSocket.Close();
        }

        private void SendHeaderFirmware3(string sHttpVersion, string sMimeType1, ref Socket remoteSocket)
        {
            // Fixed option block, one key=value per CRLF-separated line with no trailing CRLF,
            // sent in reply to push? requests. No value here depends on the device or on
            // configuration.
            string cmdstring = "ServerVersion=3.0.1\r\n" +
                "ServerName=ADMS\r\n" +
                "PushVersion=3.0.1\r\n" +
                "ErrorDelay=60\r\n" +
                "RequestDelay=60\r\n" +
                "TransTimes=00:0014:00\r\n" +
                "TransInterval=1\r\n" +
                "TransTables=User Transaction\r\n" +
                "Realtime=1\r\n" +
                "SessionID=30BFB04B2C8AECC72C01C03BFD549D15\r\n" +
                "TimeoutSec=10";

            byte[] bSendData = Encoding.GetEncoding("gb2312").GetBytes(cmdstring);

            int length = bSendData.Length;

            SendHeader(sHttpVersion, sMimeType1, length, " 200 OK", ref remoteSocket);
            SendToBrowser(bSendData, ref remoteSocket);

            remoteSocket.Close();
        }



        /// <summary>
        /// Handles devices that answer a DATA QUERY. The reply body is "transaction=N" or "user=N",
        /// where N counts record markers in the request, or "OK" for other tables. The reply is
        /// sent after all records are processed.
        /// </summary>
        private void ProcessQueryData(string sHttpVersion, string sMimeType1, string strReceive, ref Socket remoteSocket, string serialNumber)
        {
            string cmdstring = "OK";
            if (strReceive.Contains("tablename=transaction"))
            {
                // Counts occurrences of "cardno=" anywhere in the request, not the number of lines
                // parsed. A payload with three transaction lines, each carrying cardno=, replies
                // "transaction=3".
                cmdstring = "transaction=" + Regex.Matches(strReceive, "cardno=").Count;
                // Records are one per line, with tab-separated key=value fields. Only lines that
                // start with "transaction" are processed.
                string[] dataPosts = strReceive.Split('\n');
                foreach (string dataPost in dataPosts)
                {
                    if (dataPost.StartsWith("transaction"))
                    {
                        string dataLine = dataPost.Replace("\r", "");
                        string[] paramsPost = dataLine.Split('\t');
                        string pin = "";
                        string time = "";
                        string verify = "0";
                        string workcode = "0";
                        string maskflag = "";
                        string temperature = "";
                        foreach (string param in paramsPost)
                        {

                            // The else-if order matters, because each test is a substring match on
                            // the whole field. A field matches the first test that fits and no
                            // later one.
                            if (param.Contains("time_second="))
                            {
                                // Convert.ToInt32 throws on non-numeric or oversized values. That
                                // leaves ProcessQueryData before any reply, and ThreadProc's catch
                                // then logs it.
                                int time_second = Convert.ToInt32(param.Split('=')[1]);

                                // Unpacks seconds, minutes, hours, then day, month and year in a
                                // base of 31 days and 12 months counted from 2000. Example:
                                // 649413045 gives sec 45, min 30, hour 8, day 14+1=15, month
                                // 2+1=3, year 20+2000=2020.
                                int sec = time_second % 60;
                                time_second /= 60;
                                int min = time_second % 60;
                                time_second /= 60;
                                int hour = time_second % 24;
                                time_second /= 24;
                                int day = time_second % 31 + 1;
                                time_second /= 31;
                                int month = time_second % 12 + 1;
                                time_second /= 12;
                                int year = time_second + 2000;

                                DateTime tempDate = DateTime.MinValue;
                                try
                                {
                                    // Day and month use fixed bases, so a day such as 31 in a
                                    // 30-day month is invalid and throws. The catch leaves
                                    // tempDate at DateTime.MinValue, and that value is what gets
                                    // stored.
                                    tempDate = new DateTime(year, month, day, hour, min, sec);
                                }
                                catch (Exception)
                                {

                                }
                                time = DataLayer.CommonDBMethods.DateTimeToString(tempDate);
                            }
                            else if (param.Contains("pin="))
                            {
                                // Split('=')[1] keeps only the text between the first and second
                                // '='. Any part of a value after a further '=' is lost.
                                pin = param.Split('=')[1];
                            }
                            else if (param.Contains("workcode="))
                            {
                                workcode = param.Split('=')[1];
                            }
                            else if (param.Contains("maskflag="))
                            {
                                maskflag = param.Split('=')[1];
                            }
                            else if (param.Contains("temperature="))
                            {
                                temperature = param.Split('=')[1];
                            }
                        }
                        // Movements are only stored for a non-empty pin other than "0". A
                        // temperature reading is stored even without a pin.
                        if (pin != "" && pin != "0")
                            ProcessMovement(serialNumber, pin, time, verify, workcode);
                        if (temperature != "")
                            ProcessTemperature(serialNumber, pin, time, maskflag, temperature);
                    }
                }

            }
            else if (strReceive.Contains("tablename=user"))
            {
                // Counts "uid=" occurrences for the reply. The count is made even when the device
                // row is missing and nothing is stored.
                cmdstring = "user=" + Regex.Matches(strReceive, "uid=").Count;
                // The device row supplies idDevices, which ProcessUser needs. Without a cached row
                // the user lines are skipped, but the reply is still sent.
                dictionaryDeviceInformation.TryGetValue(serialNumber, out DataTable dtDev);
                if (dtDev != null && dtDev.Rows.Count > 0)
                {
                    string idDevice = dtDev.Rows[0]["idDevices"].ToString();

                    string[] dataPosts = strReceive.Split('\n');
                    foreach (string dataPost in dataPosts)
                    {
                        if (dataPost.Contains("uid=") && dataPost.Contains("pin="))
                        {
                            string dataLine = dataPost.Replace("\r", "");
                            string[] paramsPost = dataLine.Split('\t');
                            string pin = "";
                            // The name defaults to "0" when the record has no name= field.
                            string name = "0";
                            string card = "";
                            string pass = "";
                            int privilege = 0;
                            foreach (string param in paramsPost)
                            {

                                if (param.Contains("pin="))
                                {
                                    pin = param.Split('=')[1];
                                }
                                else if (param.Contains("cardno="))
                                {
                                    card = param.Split('=')[1];
                                }
                                else if (param.Contains("password="))
                                {
                                    pass = param.Split('=')[1];
                                }
                                else if (param.Contains("name="))
                                {
                                    name = param.Split('=')[1];
                                }
                                else if (param.Contains("privilege="))
                                {
                                    // A non-numeric privilege throws and ends the request without
                                    // a reply.
                                    privilege = Convert.ToInt32(param.Split('=')[1]);
                                }
                            }
                            if (pin != "")
                                ProcessUser(serialNumber, pin, name, pass, card, idDevice, privilege);
                        }
                    }
                }
            }

            // The reply is sent only after every record has been processed, so a slow database
            // delays the device's acknowledgement.
            byte[] bSendData = Encoding.GetEncoding("gb2312").GetBytes(cmdstring);

            int length = bSendData.Length;

            SendHeader(sHttpVersion, sMimeType1, length, " 200 OK", ref remoteSocket);
            SendToBrowser(bSendData, ref remoteSocket);

            remoteSocket.Close();
        }



        /// <summary>
        /// Builds an HTTP Date header from UTC time in the RFC 1123 style: three-letter English
        /// weekday and month, day not padded, time fields padded to two digits.
        /// </summary>
        private string GetDateFormated()
        {
            DateTime now = DateTime.UtcNow;
            // Takes the first three letters of the enum name, for example Wednesday becomes "Wed".
            string weekDay = now.DayOfWeek.ToString().Remove(3);
            string month = now.Month.ToString();
            // The month number text is mapped to a three-letter English abbreviation. Every value
            // from 1 to 12 is covered, so the default is never needed.
            switch (month)
            {
                case "1":
                    month = "Jan";
                    break;
                case "2":
                    month = "Feb";
                    break;
                case "3":
                    month = "Mar";
                    break;
                case "4":
                    month = "Apr";
                    break;
                case "5":
                    month = "May";
                    break;
                case "6":
                    month = "Jun";
                    break;
                case "7":
                    month = "Jul";
                    break;
                case "8":
                    month = "Aug";
                    break;
                case "9":
                    month = "Sep";
                    break;
                case "10":
                    month = "Oct";
                    break;
                case "11":
                    month = "Nov";
                    break;
                case "12":
                    month = "Dec";
                    break;
            }
            string hour = now.Hour.ToString();
            string minute = now.Minute.ToString();
            string second = now.Second.ToString();

            // Pads single digits, so hour 9 becomes "09". The day of month is not padded.
            if (hour.Length == 1)
                hour = "0" + hour;

            if (minute.Length == 1)
                minute = "0" + minute;

            if (second.Length == 1)
                second = "0" + second;

            return "Date: " + weekDay + ", " + now.Day + " " + month + " " + now.Year + " " + hour + ":" + minute + ":" + second + " GMT";
        }

        /// <summary>
        /// Fixed delay before the first Receive in ThreadProc, with length set by timeSleep.
        /// </summary>
        private void WaitForPostData()
        {
            System.Threading.Thread.Sleep(timeSleep);
        }

        // Format the Header Packet  
        public void SendHeader(string sHttpVersion, string sMIMEHeader, int iTotBytes, string sStatusCode, ref Socket mySocket)
        {

            // Concatenating onto the null start is the same as concatenating onto an empty string.
            String sBuffer = null;
            // if Mime type is not provided set default to text/html
            if (sMIMEHeader.Length == 0)
            {
                sMIMEHeader = "text/html"; // Default Mime Type is text/html
            }



            // The status line echoes the client's protocol version, followed by the status text
            // the caller passes, such as " 200 OK".
            sBuffer = sBuffer + sHttpVersion + sStatusCode + "\r\n";

            // Fixed server identification line, the same for every reply.
            sBuffer = sBuffer + "Server: cx1193719-b\r\n";
            sBuffer = sBuffer + "Content-Type: " + sMIMEHeader + "\r\n";

            sBuffer = sBuffer + "Accept-Ranges: bytes\r\n";

            sBuffer = sBuffer + GetDateFormated() + "\r\n";
            // Callers pass the byte length of the gb2312-encoded body, so this header matches what
            // SendToBrowser sends next. The blank line that ends the headers is appended here.
            sBuffer = sBuffer + "Content-Length: " + iTotBytes + "\r\n\r\n";

            // The header is ASCII text, so gb2312 encodes it to the same bytes.
            Byte[] bSendData = Encoding.GetEncoding("gb2312").GetBytes(sBuffer);

            SendToBrowser(bSendData, ref mySocket);
        }

        // Sends Data To Browser
        public void SendToBrowser(byte[] bSendData, ref Socket mySocket)
        {
            try
            {
                // Connected reports the state from the last socket operation. If the device has
                // already closed, data may still be attempted or may be skipped with only a log
                // line.
                if (mySocket.Connected)
                {
                    if (mySocket.Send(bSendData, bSendData.Length, SocketFlags.None) == -1)
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("Socket Error: Cannot Send Packet");
                    }
                }
                else
                {
                    AccessUtils.AccessUtils.LogPush.Debug("Link Failed...");

                }
            }
            catch (Exception ex)
            {

                // Send errors are logged and not rethrown, so callers go on to close the socket as
                // usual.
                AccessUtils.AccessUtils.LogPush.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Copies leading characters while they are between '/' and ':', which are exactly the
        /// digits 0 to 9. Example: "12345&amp;options" gives "12345", and "A123" gives "". The
        /// result is always set to "" before scanning.
        /// </summary>
        public void getnumber(string sBuffer, ref string numberstr)
        {
            try
            {
                numberstr = "";
                for (int i = 0; i < sBuffer.Length; i++)
                {
                    if ('/' < sBuffer[i] && sBuffer[i] < ':')
                    {
                        numberstr += sBuffer[i];
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Debug("Error in getnumber: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Copies characters up to the first '&amp;' or space, so serials may hold letters and
        /// digits. Input with neither delimiter is copied whole.
        /// </summary>
        public void getnumberWithChars(string sBuffer, ref string numberstr)
        {
            try
            {
                numberstr = "";
                for (int i = 0; i < sBuffer.Length; i++)
                {
                    if (sBuffer[i] != '&' && sBuffer[i] != ' ')
                    {
                        numberstr += sBuffer[i];
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Debug("Error in getnumber: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Serves the cdata? endpoint. GET returns "OK" for 3+ firmware, or a time or options block
        /// for older firmware. POST parses uploaded records by table and always ends with an ASCII
        /// "OK", unless an exception escapes first. Any other method gets no reply from this
        /// method.
        /// </summary>
        private void cdataProcess(string sHttpVersion, string sMimeType1, string strReceive, ref Socket remoteSocket, string serialNumber, bool pushVersionEqualOrGreaterTo3)
        {
            int length = 0;
            // The method is read from the first characters of the request, so leading whitespace
            // would match neither branch.
            if (strReceive.Substring(0, 3) == "GET")
            {
                string commandString;
                if (pushVersionEqualOrGreaterTo3)
                {
                    commandString = "OK";

                }
                else
                {
                    // The starting value comes from the timezone setting, or "00:00" if it is
                    // missing. A valid per-device value then replaces it.
                    string timeZoneValue = "00:00";
                    try
                    {
                        timeZoneValue = System.Configuration.ConfigurationManager.AppSettings["timezone"].ToString();
                    }
                    catch
                    {

                    }

                    dictionaryDeviceInformation.TryGetValue(serialNumber, out DataTable dtDev);
                    if (dtDev != null && dtDev.Rows.Count > 0)
                    {
                        // Convert.ToInt32 on a DBNull column throws here, which ends the request
                        // without a reply.
                        int devtimezone = Convert.ToInt32(dtDev.Rows[0]["deviceTimeZone"]);
                        // Accepts whole hours from -12 to +12. Examples: -5 gives "-05:00", 8
                        // gives "+08:00", and 0 gives "+00:00".
                        if (devtimezone < 13 && devtimezone > -13)
                        {
                            if (devtimezone < 0)
                            {
                                timeZoneValue = "-";
                                devtimezone = devtimezone * -1;
                            }
                            else
                            {
                                timeZoneValue = "+";
                            }
                            if (devtimezone < 10)
                                timeZoneValue = timeZoneValue + "0";

                            timeZoneValue = timeZoneValue + devtimezone + ":00";

                            AccessUtils.AccessUtils.LogPush.Debug("timezone for device " + serialNumber + ": " + timeZoneValue);
                        }
                        else
                        {
                            AccessUtils.AccessUtils.LogPush.Debug("timezone configuration, timezone in database is greater than 12 or less than 12, assume config");
                        }
                    }
                    else
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("timezone configuration, device not found, assume config");
                    }



                    int setTimesValue = 0;
                    try
                    {
                        // A missing key yields Convert.ToInt32(null), which is 0. The try only
                        // catches unparsable text.
                        setTimesValue = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["setTimeValue"]);
                    }
                    catch
                    {

                    }

                    // Server local time shifted by the configured whole hours. This is the clock
                    // value sent to old firmware.
                    DateTime dateTimeCurrent = System.DateTime.Now.AddHours(setTimesValue);

                    int syncTimeValue = 0;
                    try
                    {
                        syncTimeValue = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["syncTimeValue"]);
                    }
                    catch
                    {

                    }

                    // Time requests get "Time=yyyy-MM-ddTHH:mm:ss" plus the zone suffix. Example:
                    // hour 14 with zone "+01:00" gives a value ending "T14:..:..+01:00".
                    if (strReceive.Contains("type=time"))
                    {
                        commandString = "Time=" + dateTimeCurrent.ToString("yyyy-MM-dd") + "T" + dateTimeCurrent.ToString("HH:mm:ss") + timeZoneValue;

                    }
                    else
                    {
                        //	ServerVersion=3.1.0
                        //	ServerName=ADMS
                        //	PushVersion=3.1.0
                        //	ErrorDelay=30
                        //	Delay=10
                        //	TransTimes=00:00;14:05
                        //	TransInterval=1
                        //	TransFlag=AttLog	OpLog
                        //	Realtime=1
                        //	Encrypt=None
                        //	TimeZone = 0
                        //	^
                        //	There is one last empty line after this line followed by a <CR><LF> character pair (0x0D, 0x0A)
                        string serialNumberDigits = "";
                        // Option values below are fixed for every device. Only TimeZone and
                        // SyncTime come from configuration or the device row.
                        string errorDelay = "60";
                        string delay = "60";
                        string transTimes = "01:00;";
                        string interval = "1";
                        string transFlag = "1101111011";
                        string realtime = "1";
                        string encrypt = "0";
                        string serialNumberText = strReceive.Substring(strReceive.IndexOf("SN=") + 3);
                        // Unlike the serial used elsewhere, only leading digits are echoed in the
                        // GET OPTION FROM line. A serial starting with a letter gives an empty
                        // value.
                        getnumber(serialNumberText, ref serialNumberDigits);
                        string timeoutOption = "60";
                        // Each option is on its own CRLF-terminated line, and the body ends with
                        // CRLF.
                        commandString = "GET OPTION FROM:" + serialNumberDigits +
                            "\r\nErrorDelay=" + errorDelay +
                            "\r\nDelay=" + delay +
                            "\r\nTransTimes=" + transTimes +
                            "\r\nTransInterval=" + interval +
                            "\r\nTransFlag=" + transFlag +
                            "\r\nRealtime=" + realtime +
                            "\r\nEncrypt=" + encrypt +
                            "\r\nTimeZone=" + timeZoneValue +
                            "\r\nTimeout=" + timeoutOption +
                            "\r\nSyncTime=" + syncTimeValue +
                            "\r\n";
                    }
                }
                byte[] bSendData = Encoding.GetEncoding("gb2312").GetBytes(commandString);
                length = bSendData.Length;

                SendHeader(sHttpVersion, sMimeType1, length, " 200 OK", ref remoteSocket);
                SendToBrowser(bSendData, ref remoteSocket);
                remoteSocket.Close();
            }
            else if (strReceive.Substring(0, 4) == "POST")
            {
                // Each table= or tablename= test is a substring search on the whole request, and
                // the first matching branch wins.
                if (pushVersionEqualOrGreaterTo3)
                {
                    if (strReceive.Contains("table=rtlog"))
                    {
                        // Only lines that hold both time= and pin= are read as log records. Header
                        // lines and other content are skipped.
                        string[] dataPosts = strReceive.Split('\n');
                        foreach (string dataPost in dataPosts)
                        {
                            if (dataPost.Contains("time=") && dataPost.Contains("pin="))
                            {
                                string dataLine = dataPost.Replace("\r", "");
                                string[] paramsPost = dataLine.Split('\t');
                                string pin = "";
                                string time = "";
                                string verify = "0";
                                string workcode = "0";
                                string maskflag = "";
                                string temperature = "";
                                foreach (string param in paramsPost)
                                {
                                    // The time value stays as the device's text. ProcessMovement
                                    // converts it with Convert.ToDateTime, and an unparsable value
                                    // ends that record in its catch.
                                    if (param.Contains("time="))
                                    {
                                        time = param.Split('=')[1];
                                    }
                                    else if (param.Contains("pin="))
                                    {
                                        pin = param.Split('=')[1];
                                    }
                                    else if (param.Contains("verifytype="))
                                    {
                                        verify = param.Split('=')[1];
                                    }
                                    else if (param.Contains("workcode="))
                                    {
                                        workcode = param.Split('=')[1];
                                    }
                                    else if (param.Contains("maskflag="))
                                    {
                                        maskflag = param.Split('=')[1];
                                    }
                                    else if (param.Contains("temperature="))
                                    {
                                        temperature = param.Split('=')[1];
                                    }
                                }
                                // Unlike querydata, a pin of "0" is passed on here.
                                // ProcessMovement then stores a movement only if an employee with
                                // that number exists.
                                if (pin != "")
                                    ProcessMovement(serialNumber, pin, time, verify, workcode);
                                if (temperature != "")
                                    ProcessTemperature(serialNumber, pin, time, maskflag, temperature);
                            }
                        }
                    }
                    else if (strReceive.Contains("table=rtstate"))
                    {
                        // "Terminal time change logo or the door open events upload this data" - ignore

                    }
                    else if (strReceive.Contains("table=tabledata") && strReceive.Contains("tablename=user"))
                    {

                        // Needs the cached device row for idDevices. Without one, the user lines
                        // in this post are ignored.
                        dictionaryDeviceInformation.TryGetValue(serialNumber, out DataTable dtDev);
                        if (dtDev != null && dtDev.Rows.Count > 0)
                        {
                            string idDevice = dtDev.Rows[0]["idDevices"].ToString();


                            string[] dataPosts = strReceive.Split('\n');
                            foreach (string dataPost in dataPosts)
                            {
                                if (dataPost.Contains("uid=") && dataPost.Contains("pin="))
                                {
                                    string dataLine = dataPost.Replace("\r", "");
                                    string[] paramsPost = dataLine.Split('\t');
                                    string pin = "";
                                    string name = "0";
                                    string card = "";
                                    string pass = "";
                                    int privilege = 0;
                                    foreach (string param in paramsPost)
                                    {

                                        if (param.Contains("pin="))
                                        {
                                            pin = param.Split('=')[1];
                                        }
                                        else if (param.Contains("cardno="))
                                        {
                                            card = param.Split('=')[1];
                                        }
                                        else if (param.Contains("password="))
                                        {
                                            pass = param.Split('=')[1];
                                        }
                                        else if (param.Contains("name="))
                                        {
                                            name = param.Split('=')[1];
                                        }
                                        else if (param.Contains("privilege="))
                                        {
                                            privilege = Convert.ToInt32(param.Split('=')[1]);
                                        }
                                    }
                                    if (pin != "")
                                        ProcessUser(serialNumber, pin, name, pass, card, idDevice, privilege);
                                }
                            }
                        }
                    }
                    else if (strReceive.Contains("table=tabledata") && strReceive.Contains("tablename=extuser"))
                    {
                        // Reads pin, firstname and lastname from each extended-user line. The
                        // parsed values are not passed to any other method.
                        string[] dataPosts = strReceive.Split('\n');
                        foreach (string dataPost in dataPosts)
                        {
                            if (dataPost.Contains("uid=") && dataPost.Contains("pin="))
                            {
                                string dataLine = dataPost.Replace("\r", "");
                                string[] paramsPost = dataLine.Split('\t');
                                string pin = "";
                                string firstname = "0";
                                string lastname = "";
                                foreach (string param in paramsPost)
                                {
                                    if (param.Contains("pin="))
                                    {
                                        pin = param.Split('=')[1];
                                    }
                                    else if (param.Contains("firstname="))
                                    {
                                        firstname = param.Split('=')[1];
                                    }
                                    else if (param.Contains("lastname="))
                                    {
                                        lastname = param.Split('=')[1];
                                    }
                                }
                            }
                        }
                    }
                    else if (strReceive.Contains("table=tabledata") && strReceive.Contains("tablename=identitycard"))
                    {
                        // ignore this user indentification method
                    }
                    else if (strReceive.Contains("table=tabledata") && strReceive.Contains("tablename=templatev10"))
                    {
                        // Each fingerprint line is matched by the table name in the line plus a
                        // pin= field.
                        string[] dataPosts = strReceive.Split('\n');
                        foreach (string dataPost in dataPosts)
                        {
                            if (dataPost.Contains("templatev10") && dataPost.Contains("pin="))
                            {
                                string dataLine = dataPost.Replace("\r", "");
                                string[] paramsPost = dataLine.Split('\t');
                                string pin = "";
                                string fingerid = "0";
                                string templatein = "";
                                foreach (string param in paramsPost)
                                {
                                    if (param.Contains("pin="))
                                    {
                                        pin = param.Split('=')[1];
                                    }
                                    else if (param.Contains("fingerid="))
                                    {
                                        fingerid = param.Split('=')[1];
                                    }
                                    else if (param.Contains("template="))
                                    {
                                        // The template is taken with Replace rather than Split, so
                                        // a template value that itself contains '=' is kept whole.
                                        templatein = param.Replace("template=", "");
                                    }
                                }
                                // Called even when pin= had no value. ProcessEmployeeFingerPrint
                                // stores nothing when no employee matches.
                                ProcessEmployeeFingerPrint(serialNumber, pin, fingerid, templatein);
                            }
                        }
                    }
                    else if (strReceive.Contains("table=tabledata") && strReceive.Contains("tablename=biophoto"))
                    {
                        // ignore this user foto for access control
                    }
                    else if (strReceive.Contains("table=tabledata") && strReceive.Contains("tablename=ATTPHOTO"))
                    {
                        // ignore for timeattendance, check cdata?
                    }
                    else if (strReceive.Contains("table=tabledata") && strReceive.Contains("tablename=userpic"))
                    {
                        // ignore for timeattedance, check cdata?
                    }
                    else if (strReceive.Contains("table=tabledata") && strReceive.Contains("tablename=biodata"))
                    {
                        // Biometric lines carry a type= field that chooses the store: 0 or 1
                        // fingerprint, 2 or 9 face, 8 palm. Other types are parsed and then
                        // dropped.
                        string[] dataPosts = strReceive.Split('\n');
                        foreach (string dataPost in dataPosts)
                        {
                            if (dataPost.Contains("biodata") && dataPost.Contains("pin="))
                            {
                                string dataLine = dataPost.Replace("\r", "");
                                string[] paramsPost = dataLine.Split('\t');
                                string pin = "";
                                string index = "0";
                                string type = "";
                                string tmp = "";

                                foreach (string param in paramsPost)
                                {

                                    if (param.Contains("pin="))
                                    {
                                        pin = param.Split('=')[1];
                                    }
                                    else if (param.Contains("index="))
                                    {
                                        index = param.Split('=')[1];
                                    }
                                    else if (param.Contains("tmp="))
                                    {
                                        // Replace keeps the whole template even when it contains
                                        // '='. "tmp=" is tested before "type=" so a template's
                                        // field goes to the right variable.
                                        tmp = param.Replace("tmp=", "");
                                    }
                                    else if (param.Contains("type="))
                                    {
                                        type = param.Split('=')[1];
                                    }
                                }
                                if (type == "0" || type == "1")
                                {
                                    ProcessEmployeeFingerPrint(serialNumber, pin, index, tmp);
                                }
                                else if (type == "2")
                                {
                                    // Convert.ToInt32(index) throws on non-numeric text. That ends
                                    // the whole request, including the OK reply.
                                    ProcessEmployeeFace(serialNumber, pin, tmp, Convert.ToInt32(index));
                                }
                                else if (type == "3") //iris
                                {

                                }
                                else if (type == "4") // iris2
                                {

                                }
                                else if (type == "5") // iris3
                                {

                                }
                                else if (type == "6")
                                {
                                    // fingerVeinTemplate
                                }
                                else if (type == "7")
                                {
                                    // interlockfingerTemplate
                                }
                                else if (type == "8")
                                {
                                    // palmtemplate
                                    ProcessEmployeePalm(serialNumber, pin, tmp, Convert.ToInt32(index));

                                }
                                else if (type == "9")
                                {
                                    // facetemplate
                                    ProcessEmployeeFace(serialNumber, pin, tmp, Convert.ToInt32(index));

                                }

                            }
                        }
                    }
                    else if (strReceive.Contains("table=tabledata") && strReceive.Contains("tablename=errorlog"))
                    {
                        // devices alert failure messages

                    }
                }
                else // OLD verion
                {
                    // Older firmware is told apart by keywords in the body. IndexOf from position
                    // 1 skips the first character. Attendance logs need ATTLOG without OPERLOG or
                    // OPLOG.
                    if (strReceive.IndexOf("Stamp", 1) > 0 && strReceive.IndexOf("OPERLOG", 1) < 0 && strReceive.IndexOf("ATTLOG", 1) > 0 && strReceive.IndexOf("OPLOG", 1) < 0)
                    {
                        // entradas
                        AccessUtils.AccessUtils.LogPush.Debug("attlog");
                        attlog(strReceive, serialNumber);
                    }
                    // These tests are independent ifs, so one body that matches several keywords
                    // runs several parsers in turn.
                    if (strReceive.IndexOf("Stamp", 1) > 0 && strReceive.IndexOf("OPERLOG", 1) > 0)
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("oplog");
                        oplog(strReceive, serialNumber);

                    }
                    if (strReceive.IndexOf("Stamp", 1) > 0 && strReceive.IndexOf("FINGERTMP", 1) > 0)
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("enfplog");
                        enfplog(strReceive, serialNumber);
                    }
                    if (strReceive.IndexOf("Stamp", 1) > 0 && strReceive.IndexOf("FACE", 1) > 0)
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("enfacelog");
                        enfacelog(strReceive, serialNumber);
                    }
                    // A body with both FINGERTMP and FP runs enfplog twice.
                    // ProcessEmployeeFingerPrint skips templates it finds already stored, so the
                    // second pass adds nothing new.
                    if (strReceive.IndexOf("Stamp", 1) > 0 && strReceive.IndexOf("FP", 1) > 0)
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("enfplog");
                        enfplog(strReceive, serialNumber);
                    }
                    // USERINFO is tested first. The USER plus Name test is the fallback, so
                    // usinlog runs once for one body.
                    if (strReceive.IndexOf("Stamp", 1) > 0 && strReceive.IndexOf("USERINFO", 1) > 0)
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("usinlog");
                        usinlog(strReceive, serialNumber);
                    }
                    else if (strReceive.IndexOf("Stamp", 1) > 0 && strReceive.IndexOf("USER", 1) > 0 && strReceive.IndexOf("Name", 1) > 0)
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("usinlog");
                        usinlog(strReceive, serialNumber);
                    }



                }

                // Every POST gets an ASCII "OK" once parsing returns. An exception thrown by a
                // parser skips this reply.
                byte[] bSendData = Encoding.ASCII.GetBytes("OK");
                length = bSendData.Length;

                SendHeader(sHttpVersion, sMimeType1, length, " 200 OK", ref remoteSocket);
                SendToBrowser(bSendData, ref remoteSocket);
                remoteSocket.Close();
            }
        }

        /// <summary>
        /// Parses old-firmware attendance lines: tab-separated pin, time, status, verify and an
        /// optional work code. Any failure is logged here, so the caller still sends its OK.
        /// </summary>
        private void attlog(string sBuffer, string serialNumber)
        {
            try
            {

                string pin = "";
                string time = "";
                string status = "";
                string verify = "";
                string sn = "";
                string workCode = "";

                string[] lines = sBuffer.Split('\n');
                string[] firstLineParams = lines[0].Split('&');
                string[] pathAndQuery = firstLineParams[0].Split('?');
                // Needs a '?' and an '=' in the request line's first parameter. Without them the
                // index throws and the catch logs it.
                string[] serialNumberParam = pathAndQuery[1].Split('=');
                sn = serialNumberParam[1];
                AccessUtils.AccessUtils.LogPush.Debug("lines.Length: " + lines.Length);
                // Data lines start at index 7 and the last element after the final '\n' is
                // skipped. A body needs more than 8 lines to have any record at all.
                if (lines.Length > 8)
                {
                    for (int k = 7; k < lines.Length - 1; k++)
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("string to process: " + lines[k]);
                        string[] fields = lines[k].Split('\t');
                        AccessUtils.AccessUtils.LogPush.Debug("lenght of split by tab: " + fields.Length);
                        // Lines with fewer than four tab fields, such as headers or blank lines,
                        // are skipped.
                        if (fields.Length > 3)
                        {
                            pin = fields[0];
                            AccessUtils.AccessUtils.LogPush.Debug("pin: " + pin);
                            time = fields[1];
                            AccessUtils.AccessUtils.LogPush.Debug("time: " + time);
                            status = fields[2];
                            AccessUtils.AccessUtils.LogPush.Debug("status: " + status);
                            verify = fields[3];
                            AccessUtils.AccessUtils.LogPush.Debug("verify: " + verify);

                            //Gave erros on db for Null value
                            workCode = "0";
                            // A fifth field, when present, replaces the default work code of "0".
                            if (fields.Length > 4)
                            {
                                workCode = fields[4];
                                AccessUtils.AccessUtils.LogPush.Debug("workCode: " + workCode);
                            }

                            // Only pin, time, verify and work code are passed on. The status field
                            // is logged but not stored.
                            ProcessMovement(serialNumber, pin, time, verify, workCode);

                        }

                    }
                }
                else
                {
                    AccessUtils.AccessUtils.LogPush.Debug("message does not have size");
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Debug("Error add log: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Stores one attendance event in two places. First it records the raw device movement;
        /// then it adds an employee movement only if none exists at that exact time, which keeps
        /// resent logs from being stored twice. Unknown pins and missing device rows are logged and
        /// skipped.
        /// </summary>
        private void ProcessMovement(string serialNumber, string pin, string time, string verify, string workCode)
        {
            try
            {
                // Employees are looked up by their device number (pin). An empty result means the
                // event is dropped.
                DataTable dtEmp = dictionaryDeviceDatabase[serialNumber].GetEmployeeFromNumber(pin, false);
                if (dtEmp != null && dtEmp.Rows.Count > 0)
                {
                    // check if exist user
                    string idUser = dtEmp.Rows[0]["idEmployees"].ToString();
                    AccessUtils.AccessUtils.LogPush.Debug("found employee: " + idUser);

                    // Parsed with Convert.ToDateTime under the current culture. A failure goes to
                    // the outer catch, so neither record is written.
                    DateTime datetimemov = Convert.ToDateTime(time);

                    dictionaryDeviceInformation.TryGetValue(serialNumber, out DataTable dtDev);
                    if (dtDev != null && dtDev.Rows.Count > 0)
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("device found in database");
                        // device found

                        string idDevice = dtDev.Rows[0]["idDevices"].ToString();

                        // This write has its own catch, so a failure here still lets the duplicate
                        // check and employee insert below run.
                        try
                        {
                            AccessUtils.AccessUtils.LogPush.Debug(string.Format("Going to insert moviment from device, idDevice: {0}, pin: {1}, verify: {2}, workCode: {3}, date: {4}", idDevice, pin, verify, workCode, datetimemov));
                            dictionaryDeviceDatabase[serialNumber].AddMovimentsFromDevice(idDevice, pin, verify, "0", workCode, datetimemov, "-1", "-1", "", 0);
                        }
                        catch (Exception ex)
                        {
                            AccessUtils.AccessUtils.LogPush.Debug(ex.Message ?? "", ex);
                        }

                        // The duplicate check is per employee and exact time, so the same event
                        // resent from the device is not inserted twice.
                        DataTable dtCheckExist = dictionaryDeviceDatabase[serialNumber].GetUserMoviment(idUser, datetimemov);
                        if (dtCheckExist == null || dtCheckExist.Rows.Count == 0)
                        {
                            AccessUtils.AccessUtils.LogPush.Debug("no moviment in database");
                            // old moviment, add to database
                            int status = dictionaryDeviceDatabase[serialNumber].insertEmployeesMoviment(idUser, datetimemov, idDevice, workCode);
                            // insertEmployeesMoviment reports success with 0. Any other value is
                            // only logged.
                            if (status == 0)
                            {
                                AccessUtils.AccessUtils.LogPush.Debug("picagem inserida com sucesso");
                            }
                            else
                            {
                                AccessUtils.AccessUtils.LogPush.Debug("Error no gravar picagem: ");
                            }

                        }
                        else
                        {
                            AccessUtils.AccessUtils.LogPush.Debug("Moviment already in database");
                        }

                    }
                    else
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("NOT FOUND DEVICE");
                    }
                }
                else
                {
                    AccessUtils.AccessUtils.LogPush.Debug("Employee not found, number: " + pin);
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Debug("ProcessMovement error: " + ex.Message, ex);
            }


        }

        /// <summary>
        /// Stores one temperature reading. The employee id falls back to a fixed oid when the pin
        /// is empty, "0", or unknown. Duplicates are detected by time alone through
        /// CheckDuplicateTemperatureRecord.
        /// </summary>
        private void ProcessTemperature(string serialNumber, string pin, string time, string mask, string temperature)
        {
            try
            {
                // Default id for readings that cannot be tied to an employee.
                string idEmployee = AccessUtils.Oids.oidEmployee;
                if (pin != "" && pin != "0")
                {
                    DataTable dtEmp = dictionaryDeviceDatabase[serialNumber].GetEmployeeFromNumber(pin, false);
                    if (dtEmp != null && dtEmp.Rows.Count > 0)
                    {
                        // check if exist user
                        idEmployee = dtEmp.Rows[0]["idEmployees"].ToString();

                    }
                    else
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("Employee not found, number: " + pin);
                    }
                }

                // An unparsable time goes to the catch, and the reading is not stored.
                DateTime datetimemov = Convert.ToDateTime(time);
                // The check receives only the time, so two readings with the same timestamp from
                // different people keep just the first.
                DataTable dtCheckExist = dictionaryDeviceDatabase[serialNumber].CheckDuplicateTemperatureRecord(datetimemov);
                if (dtCheckExist == null || dtCheckExist.Rows.Count == 0)
                {
                    // old moviment, add to database
                    AccessUtils.AccessUtils.LogPush.Debug("no temperature record in database");

                    // Default device id used when no row is cached for this serial.
                    string idDevice = AccessUtils.Oids.oidDevices;
                    if (dictionaryDeviceInformation.ContainsKey(serialNumber))
                    {
                        // Rows[0] is safe here because cached device tables always hold at least
                        // one row.
                        idDevice = dictionaryDeviceInformation[serialNumber].Rows[0]["idDevices"].ToString();
                    }
                    int status = dictionaryDeviceDatabase[serialNumber].AddTemperatureRecord(idEmployee, idDevice, datetimemov, pin, mask, temperature);
                    // Any non-negative status counts as success.
                    if (status >= 0)
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("temperature record addedd with success");
                    }
                    else
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("Error add temperature record");
                    }

                }
                else
                {
                    AccessUtils.AccessUtils.LogPush.Debug("Already exist temperature record in database");

                }

            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Debug("ProcessTemperature error: " + ex.Message, ex);
            }


        }

        /// <summary>
        /// Matches device replies to sent commands. For each line starting with "ID=", the id up to
        /// the first '&amp;' is compared with list entries. Example:
        /// "ID=12&amp;Return=0&amp;CMD=DATA" matches entry "12:345", so command 345 is updated with
        /// status 1 and the reply line as its result.
        /// </summary>
        private void devicecmdProcess(byte[] bReceive, string serialNumber)
        {
            try
            {
                // The buffer is decoded again without NUL stripping. Trailing zero bytes end up in
                // the last split line, which does not start with "ID=".
                string result = Encoding.ASCII.GetString(bReceive);
                ////there could be multiple ID= records
                string[] lines = result.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith("ID="))
                    {
                        String[] fields = lines[i].Split('&');

                        String commandId = fields[0].Replace("ID=", "").Trim();

                        for (int j = 0; j < _commandSendToDevice.Count; j++)
                        {
                            // The colon in the prefix keeps id "1" from matching entries for "12"
                            // or "15". Every matching entry is updated, not just the first.
                            if (_commandSendToDevice[j].StartsWith(commandId + ":"))
                            {
                                String[] sentCommand = _commandSendToDevice[j].Split(':');
                                // Reboot and daily log entries are stored as "n:", so their id
                                // part is empty and UpdateCommand receives "".
                                string idCommand = sentCommand[1];
                                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommand, 1, "", lines[i]);

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Error("ParseCommandPostMessage: " + ex.Message, ex);
            }

        }

        #region FINGER

        /// <summary>
        /// Parses old-firmware face lines. Field 0 carries PIN=, field 1 the index after '=', and
        /// field 4 TMP= with the template. Parse errors are not caught here, so they end the
        /// request before the OK reply.
        /// </summary>
        private void enfacelog(string sBuffer, string serialNumber)
        {
            string[] lines = sBuffer.Split('\n');

            for (int i = 7; i < lines.Length - 1; i++)
            {
                string[] fields = lines[i].Split('\t');

                // Lines need at least five tab fields. Shorter lines would fail on fields[4].
                if (fields.Length > 4 && fields[0].Contains("FACE PIN"))
                {
                    AccessUtils.AccessUtils.LogPush.Debug("fields=" + fields.Length);
                    string pin = fields[0].Split('=')[1];//PIN=qwerqwr1
                    AccessUtils.AccessUtils.LogPush.Debug("pin=" + pin);
                    ProcessEmployeeFace(serialNumber, pin, fields[4].Replace("TMP=", ""), Convert.ToInt32(fields[1].Split('=')[1]));
                }
            }

        }

        /// <summary>
        /// Stores a palm template, creating an employee from the pin when the lookup returns an
        /// empty table. A template is added only when none exists at that index, so an existing one
        /// is never replaced.
        /// </summary>
        private void ProcessEmployeePalm(string serialNumber, string pin, string template, int index)
        {
            try
            {
                DataTable dtEmp = dictionaryDeviceDatabase[serialNumber].GetEmployeeFromNumber(pin, false);
                // A null result, meaning the query failed, skips creation. Only an empty table
                // creates the employee.
                if (dtEmp != null && dtEmp.Rows.Count == 0)
                {
                    // add to apply face in access control device

                    AccessUtils.AccessUtils.LogPush.Debug("user does not exist, insert to apply face");
                    CreateUpdateUser(pin, "", serialNumber, true, "-1");
                    // Looks the employee up again so the new row's idEmployees can be used below.
                    dtEmp = dictionaryDeviceDatabase[serialNumber].GetEmployeeFromNumber(pin, false);
                }
                if (dtEmp != null && dtEmp.Rows.Count > 0)
                {
                    // check if exist user

                    string idEmployees = dtEmp.Rows[0]["idEmployees"].ToString();
                    AccessUtils.AccessUtils.LogPush.Debug("idEmployees=" + idEmployees);


                    AccessUtils.AccessUtils.LogPush.Debug("index=" + index);


                    DataTable dtPalm = dictionaryDeviceDatabase[serialNumber].GetUserPalm(idEmployees, index);
                    if (dtPalm == null || dtPalm.Rows.Count == 0)
                    {
                        dictionaryDeviceDatabase[serialNumber].AddPalm(idEmployees, index, template, true);
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Error("ProcessEmployeeFace: " + ex.Message, ex);
            }

        }

        /// <summary>
        /// Same flow as ProcessEmployeePalm for face templates: create the missing employee, then
        /// add the template only if none is stored at that index.
        /// </summary>
        private void ProcessEmployeeFace(string serialNumber, string pin, string template, int index)
        {
            try
            {
                DataTable dtEmp = dictionaryDeviceDatabase[serialNumber].GetEmployeeFromNumber(pin, false);
                if (dtEmp != null && dtEmp.Rows.Count == 0)
                {
                    // add to apply face in access control device

                    AccessUtils.AccessUtils.LogPush.Debug("user does not exist, insert to apply face");
                    CreateUpdateUser(pin, "", serialNumber, true, "-1");
                    dtEmp = dictionaryDeviceDatabase[serialNumber].GetEmployeeFromNumber(pin, false);
                }
                if (dtEmp != null && dtEmp.Rows.Count > 0)
                {
                    // check if exist user



                    string idEmployees = dtEmp.Rows[0]["idEmployees"].ToString();
                    AccessUtils.AccessUtils.LogPush.Debug("idEmployees=" + idEmployees);


                    AccessUtils.AccessUtils.LogPush.Debug("index=" + index);


                    // An existing face at this index is kept, so a re-enrolment on the device does
                    // not update the stored template.
                    DataTable dtFace = dictionaryDeviceDatabase[serialNumber].GetUserFace(idEmployees, index);
                    if (dtFace == null || dtFace.Rows.Count == 0)
                    {
                        dictionaryDeviceDatabase[serialNumber].AddFace(idEmployees, index, template, true);
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Error("ProcessEmployeeFace: " + ex.Message, ex);
            }

        }

        /// <summary>
        /// Parses old-firmware fingerprint lines. Field 0 carries PIN=, field 1 the finger id after
        /// '=', and field 4 TMP= with the template. There is no field-count check, so a short line
        /// throws and ends the request.
        /// </summary>
        private void enfplog(string sBuffer, string serialNumber)
        {
            string[] lines = sBuffer.Split('\n');

            for (int i = 7; i < lines.Length - 1; i++)
            {
                if (lines[i].Contains("FP PIN"))
                {
                    AccessUtils.AccessUtils.LogPush.Debug("string: " + lines[i]);
                    AccessUtils.AccessUtils.LogPush.Debug("i: " + i);
                    string[] fields = lines[i].Split('\t');
                    AccessUtils.AccessUtils.LogPush.Debug("fields: " + fields[0]);
                    string pin = fields[0].Split('=')[1];//PIN=qwerqwr1
                    AccessUtils.AccessUtils.LogPush.Debug("pin: " + pin);
                    ProcessEmployeeFingerPrint(serialNumber, pin, fields[1].Split('=')[1], fields[4].Replace("TMP=", ""));

                }
            }
        }

        /// <summary>
        /// Stores a fingerprint template for an existing employee only; unlike face and palm, no
        /// employee is created. Nothing is written when a template already exists at that finger
        /// index.
        /// </summary>
        private void ProcessEmployeeFingerPrint(string serialNumber, string pin, string fid, string template)
        {
            try
            {
                DataTable dtEmp = dictionaryDeviceDatabase[serialNumber].GetEmployeeFromNumber(pin, false);
                if (dtEmp != null && dtEmp.Rows.Count > 0)
                {
                    // check if exist user
                    AccessUtils.AccessUtils.LogPush.Debug("dtEmp.Rows.Count: " + dtEmp.Rows.Count);

                    string idEmployees = dtEmp.Rows[0]["idEmployees"].ToString();
                    int index = -1;
                    // A non-numeric finger id looks up index -1. AddFingerPrint below then fails
                    // on Convert.ToInt32(fid), and the catch logs it.
                    if (!Int32.TryParse(fid, out index))
                    {
                        index = -1;
                    }

                    DataTable dtFinger = dictionaryDeviceDatabase[serialNumber].GetEmployeeFingerPrint(idEmployees, index);
                    if (dtFinger == null || dtFinger.Rows.Count == 0)
                    {
                        // The numeric arguments and the fixed identifier string are passed
                        // unchanged for every fingerprint.
                        dictionaryDeviceDatabase[serialNumber].AddFingerPrint(idEmployees, Convert.ToInt32(fid), template, true, 0, "9db46876-3e0e-4546-9180-c02a9e4c9180", new byte[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Error("ProcessEmployeeFingerPrint: " + ex.Message, ex);
            }

        }

        #endregion


        /// <summary>
        /// Answers a device's poll, called while holding the lock on _commandSendToDevice. At most
        /// one kind of work goes out per poll, in this priority: a scheduled reboot, then the first
        /// poll of the day's log query, then pending database commands, then older-firmware
        /// commands from getCommandsToExecute. An empty result is sent as "OK".
        /// </summary>
        private void getrequestProcess(string sHttpVersion, string sMimeType1, ref Socket remoteSocket, string serialNumber, bool pushVersionEqualOrGreaterTo3)
        {
            int length = 0;
            string outbuffer = "";
            bool commandcreate = false;

            dictionaryDeviceInformation.TryGetValue(serialNumber, out DataTable dtDev);
            if (dtDev != null && dtDev.Rows.Count > 0)
            {
                // An empty updatedAt counts as never updated, so the first poll marks the device
                // and triggers the log query.
                if (dtDev.Rows[0]["updatedAt"].ToString() == "")
                {
                    dictionaryDeviceDatabase[serialNumber].UpdateDevicesUpdateAt(serialNumber);
                    commandcreate = true;

                    DataTable dtDevAddAfter = dictionaryDeviceDatabase[serialNumber].GetDevicesBySerialNumber(serialNumber);
                    if (dtDevAddAfter != null && dtDevAddAfter.Rows.Count > 0)
                    {
                        AccessUtils.AccessUtils.LogPush.Debug("Add device information for device: " + serialNumber);
                        // Replaces the cached row so the next poll sees the new updatedAt and does
                        // not trigger again the same day.
                        dictionaryDeviceInformation[serialNumber] = dtDevAddAfter;
                    }

                }
                else
                {
                    // Compares dates only. A device last updated on an earlier day triggers one
                    // log query on its first poll of the current day.
                    DateTime lastupdate = Convert.ToDateTime(dtDev.Rows[0]["updatedAt"]).Date;
                    if (lastupdate < DateTime.Now.Date)
                    {
                        dictionaryDeviceDatabase[serialNumber].UpdateDevicesUpdateAt(serialNumber);
                        commandcreate = true;

                        DataTable dtDevAddAfter = dictionaryDeviceDatabase[serialNumber].GetDevicesBySerialNumber(serialNumber);
                        if (dtDevAddAfter != null && dtDevAddAfter.Rows.Count > 0)
                        {
                            AccessUtils.AccessUtils.LogPush.Debug("Add device information for device: " + serialNumber);
                            dictionaryDeviceInformation[serialNumber] = dtDevAddAfter;

                        }
                    }
                }
            }

            bool rebootCommandSent = false;
            if (rebootTime != "")
            {
                // Triggers when rebootTime contains the current "HH:mm" and the serial appears in
                // serialNumberDevice. Every poll within that minute adds another reboot command.
                // Serials are matched as substrings, so "123" also matches inside "A1234".
                if (rebootTime.Contains(DateTime.Now.ToString("HH:mm")) && serialNumberDevice.Contains(serialNumber))
                {
                    try
                    {
                        string command = GetRebootCommand(pushVersionEqualOrGreaterTo3);
                        // The counter is bumped before use; the same number goes into the command
                        // line and the tracking entry.
                        _commandCount++;
                        outbuffer += FormatToCommand(_commandCount, command);
                        // Recorded with an empty database id, so a later devicecmd reply updates
                        // command "".
                        _commandSendToDevice.Add(_commandCount + ":");
                        rebootCommandSent = true;
                    }
                    catch (Exception ex)
                    {
                        AccessUtils.AccessUtils.LogPush.Error("getrequest: " + ex.Message, ex);
                    }
                }
            }


            if (!rebootCommandSent)
            {
                if (commandcreate)
                {
                    try
                    {
                        // The daily pull asks for users' logs; for 3+ firmware the whole
                        // transaction table, for older firmware the last five days.
                        string command = GetAttLogCommand(pushVersionEqualOrGreaterTo3);
                        _commandCount++;
                        outbuffer += FormatToCommand(_commandCount, command);
                        _commandSendToDevice.Add(_commandCount + ":");
                    }
                    catch (Exception ex)
                    {
                        AccessUtils.AccessUtils.LogPush.Error("getrequest: " + ex.Message, ex);
                    }
                }
                else
                {
                    bool commandsFound = false;
                    int commandSent = 0;
                    // Fetches pending commands for this serial, with a first argument of 10. The
                    // numeric and date arguments are passed unchanged.
                    DataTable dtCom = dictionaryDeviceDatabase[serialNumber].GetCommands(10, new DateTime(), new DateTime(), "", "", false, serialNumber);
                    if (dtCom != null)
                    {
                        for (int i = 0; i < dtCom.Rows.Count; ++i)
                        {
                            // Set on each row, even one that produced no device text. Such rows
                            // still suppress the old-firmware fallback below.
                            commandsFound = true;

                            string idCommand = dtCom.Rows[i]["idCommandsDevices"].ToString();

                            List<string> commands = ProcessCommandToDevices(pushVersionEqualOrGreaterTo3, dtCom.Rows[i], serialNumber);
                            foreach (string com in commands)
                            {
                                _commandCount++;
                                string commandNumber;
                                if (pushVersionEqualOrGreaterTo3)
                                {
                                    commandNumber = string.Format("{0}", _commandCount);
                                }
                                else
                                {
                                    // Older firmware uses "ID6" plus the counter padded to two
                                    // digits. Counter 7 gives "ID607", and 123 gives "ID6123".
                                    commandNumber = string.Format("ID6{0}", _commandCount.ToString("D2"));
                                }

                                // Each command is one "C:number:text" line ending in '\n'. Several
                                // commands in one reply are separate lines.
                                outbuffer += string.Format("C:{0}:{1}\n", commandNumber, com);
                                _commandSendToDevice.Add(commandNumber + ":" + idCommand);
                                commandSent++;
                            }
                            // The limit is checked only after a row's commands are all added. With
                            // 18 sent and a row that yields 5, the reply carries 23 commands.
                            if (commandSent >= 20)
                                break;
                        }
                    }

                    if (commandsFound == false)
                    {
                        // Only devices below version 3 get commands from getCommandsToExecute.
                        if (pushVersionEqualOrGreaterTo3 == false) //se for ADMS nova o comando TEST EXIST da ERROR
                        {
                            dtCom = dictionaryDeviceDatabase[serialNumber].getCommandsToExecute(serialNumber);
                            if (dtCom != null)
                            {
                                for (int i = 0; i < dtCom.Rows.Count; ++i)
                                {
                                    string commandText = dtCom.Rows[i]["Command"] + "";
                                    string idCommand = dtCom.Rows[i]["idCommandsGRPS"].ToString();
                                    // CHECK commands are sent verbatim, since their stored text
                                    // already carries the "C:20:" prefix. Their replies are
                                    // matched through the fixed number 20.
                                    if (commandText.Contains("C:20:CHECK"))
                                    {
                                        outbuffer += commandText;
                                        _commandSendToDevice.Add(20 + ":" + idCommand);
                                    }
                                    else
                                    {
                                        _commandCount++;
                                        string commandNumber = string.Format("ID6{0}", _commandCount.ToString("D2"));
                                        outbuffer += string.Format("C:{0}:{1}\n", commandNumber, commandText);
                                        _commandSendToDevice.Add(commandNumber + ":" + idCommand);
                                    }
                                    // The test comes after the row is sent, so at most 22 rows
                                    // (indexes 0 to 21) go out in one reply.
                                    if (i > 20)
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            // An empty body is replaced with "OK", so a device with nothing pending still gets a
            // valid reply.
            if (outbuffer == "")
            {
                outbuffer = "OK";
            }


            AccessUtils.AccessUtils.LogPush.Debug("send to " + serialNumber + " cmdstring: " + outbuffer);
            byte[] bSendData = Encoding.GetEncoding("gb2312").GetBytes(outbuffer);
            length = bSendData.Length;

            SendHeader(sHttpVersion, sMimeType1, length, " 200 OK", ref remoteSocket);
            SendToBrowser(bSendData, ref remoteSocket);

            remoteSocket.Close();
        }

        // get command to send to device from database
        private List<string> ProcessCommandToDevices(bool pushVersionEqualOrGreaterTo3, DataRow dr, string serialNumber)
        {
            // Turns one pending database command into zero or more device command lines, in the
            // dialect chosen by the version flag. Unsupported types are marked done at once with a
            // fixed message and return an empty list, so getrequestProcess sends nothing for them.
            List<string> commands = new List<string>();

            string idCommandsDevices = dr["idCommandsDevices"].ToString();
            string idDevices = dr["idDevices"].ToString();
            string idCommandsDevicesType = dr["idCommandsDevicesType"].ToString();
            // Free-form argument. For delete-user commands it is the pin; for send-user commands
            // it is a '|'-separated list of options.
            string commandString = dr["command"].ToString();

            if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsConnect)
            {
                // Connect commands are marked done right away with a fixed message.
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, comunica automaticamente", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsDeleteAdministrators)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsDeleteEvents)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsDeleteMovements)
            {
                commands.Add(GetDeleteLogCommand(pushVersionEqualOrGreaterTo3));
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsDeleteMulticard)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsDeleteUsers)
            {
                // This type is marked done and still queues delete commands. In the 3+ dialect the
                // authorizations, fingerprints and user record are deleted in that order.
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");

                if (pushVersionEqualOrGreaterTo3)
                {
                    commands.Add("DATA DELETE userauthorize Pin=" + commandString);
                    commands.Add("DATA DELETE templatev10 Pin=" + commandString);
                    commands.Add("DATA DELETE user Pin=" + commandString);
                }
                else
                {
                    commands.Add("DELETE USERINFO PIN =" + commandString);
                }
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsDisconnect)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsEnrollUsers)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsGetMovements) // ATTLOG
            {
                commands.Add(GetAttLogCommand(pushVersionEqualOrGreaterTo3));
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsGetStatus) // INFO
            {

                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");

            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsGetUsers)
            {
                commands.Add(GetUserCommand(pushVersionEqualOrGreaterTo3));
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsGrantAccess)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsReadCard)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsReadConfig)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsReadSystemInfo)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsSendUser) // pick user from device, add to server database
            {
                try
                {
                    // Expects nine '|'-separated parts: user number, send password, send card,
                    // send fingerprints, send face, send palm, privilege, door, schedules. Missing
                    // or unparsable parts throw to the catch below, which logs the error and
                    // returns no commands for this row.
                    string[] splitBarra = commandString.Split('|');

                    int numberUser = Convert.ToInt32(splitBarra[0]);
                    bool sendPassword = Convert.ToBoolean(splitBarra[1]);
                    bool sendCardId = Convert.ToBoolean(splitBarra[2]);

                    bool sendFingerPrintTemplates = Convert.ToBoolean(splitBarra[3]);
                    bool sendFacePhoto = Convert.ToBoolean(splitBarra[4]);
                    bool sendPalmPhoto = Convert.ToBoolean(splitBarra[5]);
                    int sendPrivilege = Convert.ToInt32(splitBarra[6]);
                    int assignDoor = Convert.ToInt32(splitBarra[7]);
                    bool sendUserAccessSchedules = Convert.ToBoolean(splitBarra[8]);

                    DataTable dtEmployee = dictionaryDeviceDatabase[serialNumber].GetEmployeeFromNumber(numberUser.ToString(), false);
                    if (dtEmployee != null && dtEmployee.Rows.Count > 0)
                    {
                        string idEmployees = dtEmployee.Rows[0]["idEmployees"].ToString();

                        // The device display name takes precedence; the employee's name is used
                        // when devicename is empty.
                        string name = dtEmployee.Rows[0]["devicename"].ToString();
                        if (name == "")
                        {
                            name = dtEmployee.Rows[0]["name"].ToString();
                        }

                        // Old-dialect privilege codes: 1 becomes "2", 2 or 3 becomes "14",
                        // anything else "0". The 3+ dialect sends sendPrivilege unchanged instead.
                        string privilege = "0";
                        if (sendPrivilege == 1)
                            privilege = "2";
                        else if (sendPrivilege == 2 || sendPrivilege == 3)
                            privilege = "14";

                        string password = string.Empty;
                        if (sendPassword)
                        {
                            password = dtEmployee.Rows[0]["password"].ToString();
                        }

                        string cardHexaReverse = "0";
                        string card = "";
                        DataTable dtCard = dictionaryDeviceDatabase[serialNumber].GetEmployeeRfidCard(idEmployees);
                        if (dtCard != null && dtCard.Rows.Count > 0)
                        {
                            // Card data is only filled when requested and an active card exists.
                            // Otherwise the old format sends "[0]" and the 3+ format an empty
                            // CardNo.
                            if (sendCardId)
                            {
                                bool isCardActiveToSend = AccessUtils.AccessUtils.HasEmployeeActiveCard(dtCard);
                                if (isCardActiveToSend)
                                {
                                    try
                                    {
                                        card = dtCard.Rows[0]["number"].ToString();
                                        int cardInt = Convert.ToInt32(card);
                                        // Hex with at least two digits, uppercase. With six or
                                        // more digits the first three byte pairs are reversed:
                                        // 1193046 is "123456", which becomes "563412". Digits past
                                        // the sixth are dropped. Shorter values stay unreversed.
                                        cardHexaReverse = cardInt.ToString("X2");
                                        if (cardHexaReverse.Length >= 6)
                                        {
                                            string first = cardHexaReverse.Substring(0, 2);
                                            string second = cardHexaReverse.Substring(2, 2);
                                            string third = cardHexaReverse.Substring(4, 2);
                                            cardHexaReverse = third + second + first;
                                        }
                                    }
                                    catch (Exception ex)
                                    {

                                        AccessUtils.AccessUtils.LogPush.Error("", ex);
                                    }
                                }
                            }
                        }

                        DataTable dtFingerPrintsCom = null;
                        if (sendFingerPrintTemplates)
                        {
                            // Asks for index -1, so fingerprint rows are not limited to one finger
                            // here. Each returned row becomes its own command below.
                            dtFingerPrintsCom = dictionaryDeviceDatabase[serialNumber].GetEmployeeFingerPrint(idEmployees, -1);
                        }

                        DataTable dtFace = null;
                        if (sendFacePhoto)
                        {
                            dtFace = dictionaryDeviceDatabase[serialNumber].GetUserFace(idEmployees, -1);
                        }

                        DataTable dtPalm = null;
                        if (sendPalmPhoto)
                        {
                            dtPalm = dictionaryDeviceDatabase[serialNumber].GetUserPalm(idEmployees, -1);
                        }


                        // 12.	Group
                        // Set group to which the user belongs, ranging from 1 to 99. 0 means the user does not belong to 
                        // any group. The user only has the manner which does not include group or time zone if the value is empty.
                        // 13.	StartTime
                        // Set the starting time of personnel validity. The personnel does not enjoy the visiting privilege
                        // before this time. It ranges from 0 to 2037-12-31 in the format: yyyy-mm-dd or related timestamp.
                        // The default value is 0.
                        // 14.	EndTime
                        // Set the expired time of personnel validity. The personnel does not enjoy the visiting privilege after
                        // this time. It ranges from 0 to 2037-12-31 in the format: yyyy-mm-dd or related timestamp. The default
                        // value is 0.

                        string group = "0";
                        string startTime = "0";
                        string endTime = "0";

                        if (pushVersionEqualOrGreaterTo3)
                        {
                            // The 3+ user record uses the decimal card number and the raw
                            // privilege value. A separate extuser record repeats the name as
                            // FirstName.
                            commands.Add(string.Format("DATA UPDATE user CardNo={0}\tPin={1}\tPassword={2}\tGroup={3}\tStartTime={4}\tEndTime={5}\tName={6}\tPrivilege={7}", card, numberUser, password, group, startTime, endTime, name, sendPrivilege));
                            commands.Add(string.Format("DATA UPDATE extuser Pin={0}\tFunSwitch={1}\tFirstName={2}\tLastName={3}", numberUser, 0, name, ""));

                            if (dtFingerPrintsCom != null && dtFingerPrintsCom.Rows.Count > 0)
                            {
                                foreach (DataRow row1 in dtFingerPrintsCom.Rows)
                                {
                                    string template = row1["template"].ToString();
                                    commands.Add(string.Format("DATA UPDATE templatev10 Pin={0}\tFingerID={1}\tValid={2}\tTemplate={3}", numberUser, row1["index"], 1, template));
                                }
                            }

                            // MAINTAIN PICTURES FROM ACCESS CONTROL
                            if (dtFace != null && dtFace.Rows.Count > 0)
                            {
                                foreach (DataRow row2 in dtFace.Rows)
                                {
                                    string template = row2["template"].ToString();
                                    string noStr = "0";// no
                                    // Faces go out as biodata Type=9 and palms as Type=8, each
                                    // with fixed version fields and valid set to 1.
                                    commands.Add(string.Format("DATA UPDATE biodata Pin={0}\tNo={1}\tIndex={2}\tValid={3}\tDuress={4}\tType=9\tMajorVer=58\tMinorVer=10\tFormat=0\tTmp={5}", numberUser, noStr, row2["index"], 1, 0, template));
                                }
                            }
                            if (dtPalm != null && dtPalm.Rows.Count > 0)
                            {
                                foreach (DataRow row3 in dtPalm.Rows)
                                {
                                    string template = row3["template"].ToString();
                                    string noStr = "0";// no
                                    commands.Add(string.Format("DATA UPDATE biodata Pin={0}\tNo={1}\tType=8\tIndex={2}\tValid={3}\tDuress={4}\tMajorVer=12\tMinorVer=0\tFormat=0\tTmp={5}", numberUser, noStr, row3["index"], 1, 0, template));
                                }
                            }

                            // retrieve time zone to send to firmware
                            DataTable dtTimeZones = dictionaryDeviceDatabase[serialNumber].GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(idEmployees, DateTime.Now, idDevices);

                            if (dtTimeZones != null && dtTimeZones.Rows.Count > 0)
                            {
                                string idTimeZones = dtTimeZones.Rows[0]["idTimeZones"].ToString();

                                // check if a device door is selected
                                // usar variavel assignDoor, se == -1 dar acesso todas as portas
                                if (assignDoor != -1 && assignDoor != 0)
                                {
                                    DataTable dtDoors = dictionaryDeviceDatabase[serialNumber].GetTimeZones(idTimeZones);
                                    if (dtDoors != null && dtDoors.Rows.Count > 0)
                                    {

                                        string authorizeTimezoneId = dtDoors.Rows[0]["number"].ToString();// Time Zone Number
                                        string authorizeDoorId = assignDoor.ToString();// Entrance NumberI
                                        commands.Add(string.Format("DATA UPDATE userauthorize Pin={0}\tAuthorizeTimezoneId={1}\tAuthorizeDoorId={2}", numberUser, authorizeTimezoneId, authorizeDoorId));
                                    }
                                }
                            }
                            else
                            {
                                // With no schedule, time-only devices get a default authorization
                                // of zone 1 and door 1. Access devices get none.
                                dictionaryDeviceInformation.TryGetValue(serialNumber, out DataTable dtDev);
                                if (dtDev != null && dtDev.Rows.Count > 0)
                                {
                                    if (Convert.ToBoolean(dtDev.Rows[0]["isTimeDevice"]) && !Convert.ToBoolean(dtDev.Rows[0]["isAccessDevice"]))
                                    {
                                        commands.Add(string.Format("DATA UPDATE userauthorize Pin={0}\tAuthorizeTimezoneId=1\tAuthorizeDoorId=1", numberUser));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The old dialect packs the user into one USERINFO line with the
                            // reversed hex card in brackets and TZ fixed to 1.
                            commands.Add(string.Format("DATA UPDATE USERINFO PIN={0}\tName={1}\tPri={2}\tPasswd={3}\tCard=[{4}]\tGrp={5}\tTZ={6}", numberUser, name, privilege, password, cardHexaReverse, group, "1"));
                            if (dtFingerPrintsCom != null && dtFingerPrintsCom.Rows.Count > 0)
                            {
                                foreach (DataRow row1 in dtFingerPrintsCom.Rows)
                                {
                                    string template = row1["template"].ToString();
                                    // Size is the template's string length, not a decoded byte
                                    // count.
                                    commands.Add(string.Format("DATA UPDATE FINGERTMP PIN={0}\tFID={1}\tSize={2}\tValid={3}\tTMP={4}", numberUser, row1["index"], template.Length, 1, template));
                                }
                            }
                            if (dtFace != null && dtFace.Rows.Count > 0)
                            {
                                foreach (DataRow row2 in dtFace.Rows)
                                {
                                    string template = row2["template"].ToString();
                                    commands.Add(string.Format("DATA UPDATE FACE PIN={0}\tFID={1}\tSIZE={2}\tVALID={3}\tTMP={4}", numberUser, row2["index"], template.Length, 1, template));
                                }
                            }
                        }
                    }
                    else
                    {
                        // A user number with no employee is marked done with a message and yields
                        // no device command.
                        dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Utilizador não encontrado", "");
                    }
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.LogPush.Error("Error send user to device!", ex);
                }
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsSetAccessTime)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsSetClockTime)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsSetDeviceSchedule)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsSetEvents)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsSetInbioData)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsSetMulticard)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsSetParameters)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsSetSchedule)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsSetSystemInfo)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsSetUserSchedule)
            {
                dictionaryDeviceDatabase[serialNumber].UpdateCommand(idCommandsDevices, 1, "Terminal em ADMS, função não suportada", "");
            }
            else if (idCommandsDevicesType == AccessUtils.Oids.oidCommandsRestart)
            {
                commands.Add(GetRebootCommand(pushVersionEqualOrGreaterTo3));
            }
            // An empty list means nothing is sent for this row. Most unsupported types have been
            // marked done above; an unrecognized type stays pending.
            return commands;
        }

        // OLD VERSION
        private void oplog(string sBuffer, string serialNumber)
        {


        }
        // OLD VERSION
        private void usinlog(string sBuffer, string serialNumber)
        {
            // Parses old-firmware user lines. Field 0 carries PIN=, field 1 the name after '=',
            // field 3 Passwd= and field 4 Card=. There is no field-count check, so a short line
            // throws and ends the request.
            string[] lines = sBuffer.Split('\n');

            dictionaryDeviceInformation.TryGetValue(serialNumber, out DataTable dtDev);
            // Without a cached device row, the user lines are not processed.
            if (dtDev != null && dtDev.Rows.Count > 0)
            {
                string idDevice = dtDev.Rows[0]["idDevices"].ToString();

                for (int i = 7; i < lines.Length - 1; i++)
                {
                    if (lines[i].Contains("USER PIN"))
                    {
                        string[] fields = lines[i].Split('\t');
                        string pin = fields[0].Split('=')[1];//PIN=qwerqwr1
                        string card = fields[4].Replace("Card=", "");
                        string pass = fields[3].Replace("Passwd=", "");
                        // The privilege is always 0 from this path, so old-firmware users are
                        // never stored as administrators.
                        ProcessUser(serialNumber, pin, fields[1].Split('=')[1], pass, card, idDevice, 0);

                    }
                }


            }
        }

        #endregion

        #region USERS



        /// <summary>
        /// Used to create or update user from device.
        /// </summary>
        private void ProcessUser(string serialNumber, string pin, string name, string pass, string card, string idDevice, int privilege)
        {
            // Finds the employee by pin, or creates one, then updates password and card when they
            // are non-empty, and finally links the employee to the device. A failure at any step
            // is logged and ends the rest of the update.
            try
            {
                string idEmployee = "";
                int havePass = 0;
                int haveCard = 0;


                DataTable dtEmployee = dictionaryDeviceDatabase[serialNumber].GetEmployeeFromNumber(pin, false);
                if (dtEmployee == null || dtEmployee.Rows.Count == 0)
                {
                    // CreateUpdateUser returns the new id. "" or "-1" is taken as failure, and the
                    // rest of the update is skipped.
                    idEmployee = CreateUpdateUser(pin, name, serialNumber, true, "-1");
                }
                else
                {
                    idEmployee = dtEmployee.Rows[0]["idEmployees"].ToString();
                }

                if (idEmployee != "" && idEmployee != "-1")
                {
                    // An empty password leaves the stored one as it is and havePass at 0.
                    if (pass != "")
                    {
                        havePass = 1;
                        dictionaryDeviceDatabase[serialNumber].UpdateUserPassword(idEmployee, pass);
                    }
                    if (card != "")
                    {
                        haveCard = 1;

                        AccessUtils.AccessUtils.LogPush.Debug("card: " + card);
                        // update record
                        try
                        {
                            // for old firmware
                            if (card.Contains("["))
                            {
                                // remove

                                card = card.Replace("[", "");
                                // Bracketed cards from old firmware hold ten hex digits in
                                // reversed byte order. "[5634120000]" gives pairs 56,34,12,00,00,
                                // which reverse to "0000123456" and parse to 1193046. Shorter text
                                // makes Substring throw, and the catch below logs it.
                                card = card.Replace("]", "");
                                string cardHexa = card.Substring(8, 2);
                                cardHexa += card.Substring(6, 2);
                                cardHexa += card.Substring(4, 2);
                                cardHexa += card.Substring(2, 2);
                                cardHexa += card.Substring(0, 2);

                                AccessUtils.AccessUtils.LogPush.Debug("card reverted: " + cardHexa);
                                card = Convert.ToInt32(cardHexa, 16).ToString();

                                AccessUtils.AccessUtils.LogPush.Debug("card after convert: " + card);
                            }

                            // Only the first card row is updated. When the employee has no card, a
                            // new one is added with the pin as its number.
                            DataTable dtRFidCards = dictionaryDeviceDatabase[serialNumber].GetEmployeeRfidCard(idEmployee);
                            if (dtRFidCards != null && dtRFidCards.Rows.Count > 0)
                            {
                                dictionaryDeviceDatabase[serialNumber].UpdateEmployeeRfidCard(dtRFidCards.Rows[0]["idRfidCards"].ToString(), card);
                            }
                            else
                            {

                                // Convert.ToInt32(pin) throws for non-numeric pins; the card catch
                                // logs it and the password update above stays.
                                dictionaryDeviceDatabase[serialNumber].AddRfidCard(idEmployee, Convert.ToInt32(pin), card, true, AccessUtils.Oids.oidDevicesTypeZKBio, "", 0.0, -1, "");

                            }
                        }
                        catch (Exception ex)
                        {
                            AccessUtils.AccessUtils.LogPush.Debug("Error processing card: " + ex.Message, ex);
                        }
                    }


                    int isAdmin = 0;
                    // Only privilege 14 maps to administrator level 3. Every other value stores 0.
                    if (privilege == 14)
                        isAdmin = 3;
                    // The pin is converted to an integer again here. A non-numeric pin throws to
                    // the outer catch, and the device link is not written.
                    dictionaryDeviceDatabase[serialNumber].insertEmployeesGPRS(idEmployee, idDevice, 15, isAdmin, havePass, haveCard, 0, 0, 0, 1, Convert.ToInt32(pin));

                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Error("ProcessUser: " + ex.Message, ex);
            }


        }

        #region COMMANDS TO SEND TO DEVICE
        /// <summary>
        /// Command text asking the device for its user table, in the format of the selected
        /// dialect.
        /// </summary>
        internal string GetUserCommand(bool pushVersionEqualOrGreaterTo3)
        {
            string command = "";
            try
            {

                if (pushVersionEqualOrGreaterTo3)
                {
                    command = "DATA QUERY tablename=user,fielddesc=*,filter=* ";


                }
                else
                {
                    command = "DATA QUERY USERINFO ";
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Error("GetATTLOG: " + ex.Message, ex);
            }
            return command;
        }

        /// <summary>
        /// Builds the attendance-log query. Old firmware gets a window from five days back at
        /// 00:00:00 to today at 23:59:59, with month and day padded to two digits (month 7 becomes
        /// "07"). The 3+ query has no placeholders, so string.Format leaves it unchanged.
        /// </summary>
        internal string GetAttLogCommand(bool pushVersionEqualOrGreaterTo3)
        {
            string command = "";
            try
            {
                //C:ID6108:DATA QUERY ATTLOG StartTime=2016-07-26 00:00:00	EndTime=2016-07-27 23:59:59
                //+OK:ID6108&Return=-2009&CMD=DATA

                const int DOWNLOAD_DAYS = 5;
                // Start of the window, five days before the current local date.
                DateTime startDate = DateTime.Now.AddDays(-DOWNLOAD_DAYS);
                string CDay1 = startDate.Day.ToString();
                if (CDay1.Length < 2)
                    CDay1 = "0" + CDay1;
                string CMonth1 = startDate.Month.ToString();
                if (CMonth1.Length < 2)
                    CMonth1 = "0" + CMonth1;
                int CYear1 = startDate.Year;
                int CYear2 = System.DateTime.Now.Year;
                string CMonth2 = System.DateTime.Now.Month.ToString();
                if (CMonth2.Length < 2)
                    CMonth2 = "0" + CMonth2;
                string CDay2 = System.DateTime.Now.Day.ToString();
                if (CDay2.Length < 2)
                    CDay2 = "0" + CDay2;
                if (pushVersionEqualOrGreaterTo3)
                {
                    command = "DATA QUERY tablename=transaction,fielddesc=*,filter=*";
                }
                else
                {
                    command = "DATA QUERY ATTLOG StartTime={0}-{1}-{2} 00:00:00\tEndTime={3}-{4}-{5} 23:59:59";

                }
                // For the older format, the placeholders are filled in order: start year, month,
                // day, then end year, month, day.
                command = string.Format(command, CYear1, CMonth1, CDay1, CYear2, CMonth2, CDay2);


            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Error("GetATTLOG: " + ex.Message, ex);
            }

            return command;

        }

        /// <summary>
        /// Wraps a command as "C:n:text\n". An empty command returns "", although callers still use
        /// up the number and add a tracking entry.
        /// </summary>
        public string FormatToCommand(int CommandCount, string Command)
        {
            string cmdresult = "";
            try
            {
                if (Command.Length > 0)
                {
                    cmdresult = string.Format("C:{0}:{1}\n", CommandCount, Command);
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Error("FormatToCommand: " + ex.Message, ex);
            }

            return cmdresult;
        }

        /// <summary>
        /// Fixed reboot command text for each dialect.
        /// </summary>
        internal string GetRebootCommand(bool pushVersionEqualOrGreaterTo3)
        {

            if (pushVersionEqualOrGreaterTo3)
            {
                return "CONTROL DEVICE 03000000";
            }
            else
            {
                return "REBOOT";
            }
        }
        /// <summary>
        /// Fixed delete-all-logs command text for each dialect.
        /// </summary>
        internal string GetDeleteLogCommand(bool pushVersionEqualOrGreaterTo3)
        {

            if (pushVersionEqualOrGreaterTo3)
            {
                return "DATA DELETE transaction *";
            }
            else
            {
                return "CLEAR LOG";
            }
        }

        #endregion

        #endregion

        #region USER INFORMATION

        /// <summary>
        /// Creates or updates an employee from a device user, with fixed defaults for every field
        /// the device does not send. The name falls back to the number. A birth date 20 years back
        /// and the default department, city and country oids are used. The number must parse as an
        /// integer, or Convert.ToInt32 throws to the caller.
        /// </summary>
        private string CreateUpdateUser(string number, string name, string serialNumber, bool insert, string idEmployees)
        {
            if (name == "")
            {
                name = number;
            }
            return dictionaryDeviceDatabase[serialNumber].AddOrUpdateEmployee(Convert.ToInt32(number), name, 0, System.DateTime.Now.AddYears(-20), AccessUtils.Oids.oidDepartment, "", "", System.DateTime.Now, AccessUtils.Oids.oidCity, "", AccessUtils.Oids.oidCountry, System.DateTime.Now, AccessUtils.Oids.oidNationality, "", "", "", AccessUtils.Oids.oidCity, AccessUtils.Oids.oidCountry, "", "", "", "", "", "", "defaultMen.gif", "", "", "", "", "", true, "", idEmployees, insert, "", name, true, System.DateTime.Now, false, false);

        }

        #endregion

    }

}
