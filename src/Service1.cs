/*
 * Runs as a Windows service that keeps a Socket.IO client connected to a hub and turns named hub
 * events into calls on device and database handlers. OnStart builds a WebSocket from the "guid"
 * app setting and starts Run, which creates the client from "hubUrl", registers every event
 * callback, then connects. On connect the client emits "hi" with the guid, and the hub's "hi"
 * event makes it emit "ehVersion". Most command callbacks parse a JSON payload, build a fresh
 * handler bound to the socket and the requester's "socket" id, and call one method on it.
 * Connection errors reach log.txt at most once per WebSocket instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using AllaLix.DailyQA3;
using AllaLix.X2;
using X2Sdk;

namespace AllaLix
{
    public class Service1 : ServiceBase
    {
        public Service1()
        {
            // ServiceName identifies the service to the service control manager, so it has to
            // match the name the service is installed under.
            ServiceName = "AllaLix";
        }

        /// <summary>
        /// The guid app setting is read once here and stays fixed for the life of this WebSocket; a
        /// missing key leaves Guid null.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Run returns when it first waits for the hub; a start that failed before (a missing or bad hubUrl) fails here
            new WebSocket(System.Configuration.ConfigurationManager.AppSettings["guid"]).Run().Wait(0);
        }
    }

    /// <summary>
    /// Owns one hub connection; its fields are per instance and shared by every callback that Run
    /// registers, so nothing here is shared between two WebSocket objects.
    /// </summary>
    internal class WebSocket
    {
        /// <summary>
        /// Identity of this client, set once by the constructor and sent both in "hi" whenever
        /// OnConnected fires and in every "ehVersion" reply.
        /// </summary>
        string Guid = "";
        /// <summary>
        /// Scratch buffer for WriteToLog: it is filled with one entry, written out and then
        /// cleared, so after a successful write it holds nothing between calls.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Folder for log.txt; the path is joined to "log.txt" by plain concatenation, which works
        /// because BaseDirectory ends with a directory separator.
        /// </summary>
        string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Once true, WriteToLog returns without writing, so only the first logged error of this
        /// instance reaches the file.
        /// </summary>
        bool hasLogged = false;

        public WebSocket(string guid)
        {
            Guid = guid;
        }

        /// <summary>
        /// Every callback below closes over the same socket, so replies go out on the connection
        /// that delivered the request, and the payload's "socket" field is passed on so the
        /// requester can be named in them.
        /// </summary>
        public async System.Threading.Tasks.Task Run()
        {
            // The client is only configured here; nothing is sent until ConnectAsync at the end of
            // Run.
            var socket = new SocketIOClient.SocketIO(System.Configuration.ConfigurationManager.AppSettings["hubUrl"]);
            Console.WriteLine("HERE");

            // The hub's "hi" event is answered with the assembly version and guid through
            // SendVersion; its payload is only printed.
            socket.On("hi", data =>
            {
                Console.WriteLine(data);
                SendVersion(socket);
            });

            //Socket Connection
            socket.OnError += async (sender, e) =>
            {
                Console.WriteLine("EVENT_CONNECT_ERROR!!!");
                // WriteToLog shares hasLogged with the reconnect-error callback below, so only the
                // first error of either kind is written to log.txt and later ones only reach the
                // console.
                WriteToLog("OnError: ", e.ToString());
                // triggered when failed to connect
            };
            socket.OnDisconnected += async (sender, e) =>
            {
                Console.WriteLine("DISCONECTED");
                // disconnect for any reason
            };
            socket.OnConnected += async (sender, e) =>
            {
                Console.WriteLine("OnConnected");
                // Runs whenever OnConnected fires, emitting the guid as the "hi" payload each
                // time.
                await socket.EmitAsync("hi", Guid);
                // triggered when connected
            };
            socket.OnReconnectError += async (sender, e) =>
          {
              Console.WriteLine("OnReconnectError: Unable to connect");
              WriteToLog("Unable to connect to web service", e.ToString());
          };

            /**********************************************************
            *                                                         *
            *           BEAM Checker 
            *                                                         *
            ************************************************************/
            //Verify connection
            socket.On("CheckBeamcheckerConnection", data =>
            {
                // The payload is the event's first argument; its text is reparsed with Newtonsoft
                // so fields can be read by exact, case-sensitive key. GetValue returns null for a
                // missing key, so the ToString that follows throws, which makes every field read
                // this way required.
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                // This event reads "serial" in lower case, while ListRoomsAndEnergies and
                // GetDynamicQABCDelivery read "Serial" and the download events "serialNumber"; a
                // payload spelled the other way fails at that read.
                var serial = jsonData.GetValue("serial").ToString();
                var databasePath = jsonData.GetValue("databasePath").ToString();
                var databasePassword = jsonData.GetValue("databasePassword").ToString();
                BeamCheckerDBHandler DBH = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                // Unlike the other BeamChecker callbacks, this one answers directly: the string
                // from CheckConnection is wrapped with the requester's socket id and emitted as
                // "EhCheckBeamcheckerConnection".
                string result = DBH.CheckConnection(serial);
                Dictionary<string, object> jsonAnswer = new Dictionary<string, object>
                {
                    { "socket", socketId },
                    { "results", result },
                };
                socket.EmitAsync("EhCheckBeamcheckerConnection", jsonAnswer);
            });

            //get rooms and energies List
            socket.On("ListRoomsAndEnergies", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var serial = jsonData.GetValue("Serial").ToString();
                var databasePath = jsonData.GetValue("databasePath").ToString();
                var databasePassword = jsonData.GetValue("databasePassword").ToString();
                var variable = jsonData.GetValue("variable").ToString();

                // This callback emits nothing itself; the handler holds the socket and requester
                // id, and "variable" is passed through unchanged.
                BeamCheckerDBHandler DBH = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                DBH.ListRoomsAndEnergies(serial, variable);
            });

            //get dynamic delivery
            socket.On("GetDynamicQABCDelivery", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var serial = jsonData.GetValue("Serial").ToString();
                var databasePath = jsonData.GetValue("databasePath").ToString();
                var databasePassword = jsonData.GetValue("databasePassword").ToString();
                var variable = jsonData.GetValue("variable").ToString();

                BeamCheckerDBHandler DBH = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                DBH.GetDynamicDelivery(serial, variable);
            });

            //Download results
            socket.On("DownloadBeamChecker", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var serial = jsonData.GetValue("serialNumber").ToString();
                var date = jsonData.GetValue("date").ToString();
                var databasePath = jsonData.GetValue("databasePath").ToString();
                var databasePassword = jsonData.GetValue("databasePassword").ToString();
                // ignoreOmit defaults to true when the key is absent; when present it goes through
                // ToObject<bool>, so a JSON true or false is taken as given and a value that
                // cannot convert to bool throws.
                var ignoreOmit = true;
                if (jsonData.ContainsKey("ignoreOmit"))
                {
                    ignoreOmit = jsonData.GetValue("ignoreOmit").ToObject<bool>();
                }
                BeamCheckerDBHandler DBH = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                DBH.DownloadBeamChecker(serial, date, ignoreOmit);
            });

            //Download dynamic results
            socket.On("DownloadDynamicQABC", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var serial = jsonData.GetValue("serialNumber").ToString();
                var date = jsonData.GetValue("date").ToString();
                var databasePath = jsonData.GetValue("databasePath").ToString();
                var databasePassword = jsonData.GetValue("databasePassword").ToString();
                // Unlike DownloadBeamChecker, this request carries no ignoreOmit flag.
                BeamCheckerDBHandler DBH = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                DBH.DownloadDynamicQABC(serial, date);
            });



            /**********************************************************
            *                                                         *
            *           DAILY QA 3
            *                                                         *
            ************************************************************/

            //Verify connection
            socket.On("CheckDailyQA3Connection", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var serial = jsonData.GetValue("serial").ToString();
                var databasePath = jsonData.GetValue("databasePath").ToString();
                var databasePassword = jsonData.GetValue("databasePassword").ToString();
                var external_user = jsonData.GetValue("externalUser").ToString();
                var server = jsonData.GetValue("server").ToString();
                var serverType = jsonData.GetValue("serverType").ToString();
                var Version = jsonData.GetValue("version").ToString();
                // The version check is an exact string comparison: "3.1.1" routes to
                // SQLServerHandler with the extra "databaseName" field, while any other value,
                // such as "3.1" or "3.1.1 " with a trailing space, goes to DailyQA3Handler.
                // databasePath is read before the branch, so it is required even on the 3.1.1
                // path, where SQLServerHandler does not receive it.
                if (Version == "3.1.1")
                {
                    var databaseName = jsonData.GetValue("databaseName").ToString();
                    SQLServerHandler DBH;
                    // The two handler constructors take their arguments in different orders:
                    // server first here, user and password first for DailyQA3Handler.
                    DBH = new SQLServerHandler(server, databaseName, external_user, databasePassword, serverType, socket, socketId);
                    DBH.CheckConnection();
                }
                else
                {
                    DailyQA3Handler DBH;
                    DBH = new DailyQA3Handler(external_user, databasePassword, databasePath, server, serverType, socket, socketId);
                    DBH.CheckConnection();
                }
            });

            //Get templates
            socket.On("GetAvailableTemplates", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var databasePath = jsonData.GetValue("databasePath").ToString();
                var databasePassword = jsonData.GetValue("databasePassword").ToString();
                var external_user = jsonData.GetValue("externalUser").ToString();
                var server = jsonData.GetValue("server").ToString();
                var serverType = jsonData.GetValue("serverType").ToString();
                var Version = jsonData.GetValue("version").ToString();
                var variable = jsonData.GetValue("variable").ToString();

                if (Version == "3.1.1")
                {
                    var databaseName = jsonData.GetValue("databaseName").ToString();
                    SQLServerHandler DBH;
                    DBH = new SQLServerHandler(server, databaseName, external_user, databasePassword, serverType, socket, socketId);
                   
                    // On the 3.1.1 path this request calls GetAvailableRooms rather than a
                    // template lookup; both branches receive the same variable value.
                    DBH.GetAvailableRooms(variable);
                }
                else
                {
                    DailyQA3Handler DBH;
                    DBH = new DailyQA3Handler(external_user, databasePassword, databasePath, server, serverType, socket, socketId);
                    DBH.getAvailableTemplates(variable);
                }

            });

            //Download results
            socket.On("DownloadDailyQA3", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var databasePath = jsonData.GetValue("databasePath").ToString();
                var databasePassword = jsonData.GetValue("databasePassword").ToString();
                var external_user = jsonData.GetValue("externalUser").ToString();
                var server = jsonData.GetValue("server").ToString();
                var serverType = jsonData.GetValue("serverType").ToString();
                var date = jsonData.GetValue("date").ToString();
                var radiationType = jsonData.GetValue("radiationType").ToString();
                var Version = jsonData.GetValue("version").ToString();
                // baselineMode is required on both branches; the 3.1.1 path hands it to
                // GetMeasurements, the other to DownloadMultiDailyQA3, in both cases after date
                // and radiationType.
                var baselineMode = jsonData.GetValue("baselineMode").ToString();
                if (Version == "3.1.1")
                {
                    var databaseName = jsonData.GetValue("databaseName").ToString();
                    SQLServerHandler DBH;
                    DBH = new SQLServerHandler(server, databaseName, external_user, databasePassword, serverType, socket, socketId);
                    DBH.GetMeasurements(date, radiationType, baselineMode);
                }
                else
                {
                    DailyQA3Handler DBH;
                    DBH = new DailyQA3Handler(external_user, databasePassword, databasePath, server, serverType, socket, socketId);
                    DBH.DownloadMultiDailyQA3(date, radiationType, baselineMode);
                }
            });

            //Download proton results
            socket.On("DownloadProtonDQA3", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var databasePath = jsonData.GetValue("databasePath").ToString();
                var databasePassword = jsonData.GetValue("databasePassword").ToString();
                var external_user = jsonData.GetValue("externalUser").ToString();
                var server = jsonData.GetValue("server").ToString();
                var serverType = jsonData.GetValue("serverType").ToString();
                var date = jsonData.GetValue("date").ToString();
                var radiationType = jsonData.GetValue("radiationType").ToString();
                var Version = jsonData.GetValue("version").ToString();
                // Both handlers take DownloadProtonDQA3(date, radiationType), so only the
                // constructor differs between the branches.
                if (Version == "3.1.1")
                {
                    var databaseName = jsonData.GetValue("databaseName").ToString();
                    SQLServerHandler DBH;
                    DBH = new SQLServerHandler(server, databaseName, external_user, databasePassword, serverType, socket, socketId);
                    DBH.DownloadProtonDQA3(date, radiationType);
                }
                else
                {
                    DailyQA3Handler DBH;
                    DBH = new DailyQA3Handler(external_user, databasePassword, databasePath, server, serverType, socket, socketId);
                    DBH.DownloadProtonDQA3(date, radiationType);
                }
            });

            /**********************************************************
             *                                                        *
             *              Fluke                                     *
             *                                                        *
             ***********************************************************/

            //Check connection
            socket.On("CheckFlukeConnection", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var serialPort = jsonData.GetValue("serialPort").ToString();
                // serialPort holds only the port number and "COM" is prefixed here, so a payload
                // of "3" opens "COM3", while one already holding "COM3" would give "COMCOM3".
                var flukeHandler = new FlukeHandler("COM" + serialPort, socket, socketId);
                flukeHandler.CheckConnection();
            });

            //Download from Fluke
            socket.On("DownloadFluke", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var serialPort = jsonData.GetValue("serialPort").ToString();
                var flukeHandler = new FlukeHandler("COM" + serialPort, socket, socketId);
                // DownloadFluke and ResetFluke differ only in the mode string given to GetResults:
                // "DownloadFluke" here, "Reset" below.
                flukeHandler.GetResults("DownloadFluke");
            });

            //Download From Fluke Reset
            socket.On("ResetFluke", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var serialPort = jsonData.GetValue("serialPort").ToString();
                var flukeHandler = new FlukeHandler("COM" + serialPort, socket, socketId);
                flukeHandler.GetResults("Reset");
            });

            /**********************************************************
             *                                                        *
             *              PIPSPro                                   *
             *                                                        *
             ***********************************************************/

            //Get machine List
            socket.On("GetMachineList", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                // PIPSPro requests carry no databasePath; the handler is built from server, user,
                // password and serverType alone.
                var databasePassword = jsonData.GetValue("databasePassword").ToString();
                var external_user = jsonData.GetValue("externalUser").ToString();
                var server = jsonData.GetValue("server").ToString();
                var serverType = jsonData.GetValue("serverType").ToString();

                PIPSpro.PIPSProHandler DBH;
                DBH = new PIPSpro.PIPSProHandler(server, external_user, databasePassword, serverType, socket, socketId);
                DBH.GetMachineList();
            });

            //Download results 
            socket.On("DownloadPIPSPro", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var databasePassword = jsonData.GetValue("databasePassword").ToString();
                var external_user = jsonData.GetValue("externalUser").ToString();
                var server = jsonData.GetValue("server").ToString();
                var serverType = jsonData.GetValue("serverType").ToString();
                var date = jsonData.GetValue("date").ToString();
                var room = jsonData.GetValue("room").ToString();

                PIPSpro.PIPSProHandler DBH;
                DBH = new PIPSpro.PIPSProHandler(server, external_user, databasePassword, serverType, socket, socketId);
                // DownloadPIPSPro takes room before date.
                DBH.DownloadPIPSPro(room, date);
            });

            //Check connection
            socket.On("CheckPIPSProConnection", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var databasePassword = jsonData.GetValue("databasePassword").ToString();
                var external_user = jsonData.GetValue("externalUser").ToString();
                var server = jsonData.GetValue("server").ToString();
                var serverType = jsonData.GetValue("serverType").ToString();

                PIPSpro.PIPSProHandler DBH;
                DBH = new PIPSpro.PIPSProHandler(server, external_user, databasePassword, serverType, socket, socketId);
                DBH.CheckConnection();
            });

            /**********************************************************
             *                                                        *
             *              MPC Import                                *
             *                                                        *
             ***********************************************************/

            //Download a MPC Import
            socket.On("DownloadMPCImport", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var databasePath = jsonData.GetValue("databasePath").ToString();
                var server = jsonData.GetValue("server").ToString();
                var date = jsonData.GetValue("date").ToString();
                var room = jsonData.GetValue("room").ToString();
                bool recursiveSearch = false;
                // recursiveSearch is optional and read with a null check instead of the
                // required-field pattern; only the text "1" enables it, so a JSON number 1 or
                // string "1" gives true, while true, "true" or 0 give false.
                var recursiveSearchToken = jsonData.GetValue("recursiveSearch");
                if(recursiveSearchToken != null)
                {
                    recursiveSearch = recursiveSearchToken.ToString() == "1";
                }
                // An empty room becomes -1; anything else goes through Int32.Parse, so "12" gives
                // 12 and a non-numeric room such as "A" throws FormatException before the handler
                // is built. A missing room key already fails at its ToString above.
                int intRoom = -1;
                if (room != "" && room!=null)
                {
                    intRoom = Int32.Parse(room);
                }
                MPCImportHandler MPCHandler = new MPCImportHandler(socket, socketId);
                MPCHandler.DownloadMPCImport(databasePath, server, intRoom, date, recursiveSearch);
            });

            /**********************************************************
            *                                                         *
            *           PTW MAMMOTOME QUICKCHECK                      *
            *                                                         *
            ************************************************************/
            socket.On("GetAllTreatmentUnitsPTWQuickcheck", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var databasePath = jsonData.GetValue("databasePath").ToString();
                var server = jsonData.GetValue("server").ToString();
                var variable = jsonData.GetValue("variable").ToString();

                PTWQuickcheckHandler DBH = new PTWQuickcheckHandler(socket, socketId);
                // The handler takes only the socket and id; databasePath, server and variable are
                // passed per call.
                DBH.GetSettings(databasePath, server, variable);
            });

            //Download image files and send S3 Upload link
            socket.On("ImageFileUpload", async data =>
           {
               var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
               var socketId = jsonData.GetValue("socket").ToString();
               var s3Bucket = jsonData.GetValue("s3Bucket").ToString();
               var lambdaKey = jsonData.GetValue("lambdaKey").ToString();
               var uploadUrl = jsonData.GetValue("uploadUrl").ToString();

               // Three fields are pulled out for getFiles, and the full parsed object is handed
               // over with them.
               FileUploadHandler fileUploadHandler = new FileUploadHandler(socket, socketId);
               fileUploadHandler.getFiles(jsonData, s3Bucket, lambdaKey, uploadUrl);
           });

            //Download results
            socket.On("DownloadPTWQuickcheck", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var databasePath = jsonData.GetValue("databasePath").ToString();
                var server = jsonData.GetValue("server").ToString();
                var roomLabel = jsonData.GetValue("roomLabel").ToString();
                var date = jsonData.GetValue("date").ToString();
                PTWQuickcheckHandler DBH = new PTWQuickcheckHandler(socket, socketId);
                // GetTrends takes date before roomLabel, the reverse of the order they are read
                // from the payload.
                DBH.GetTrends(databasePath, server, date, roomLabel);
            });

            //Hub Alive signal
            socket.On("alive", async data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                Console.WriteLine(jsonData);
                var socketId = jsonData.GetValue("socket").ToString();
                Dictionary<string, object> jsonAnswer = new Dictionary<string, object>
                {
                    { "socket", socketId },
                };
                // Answers "alive" without touching any device or database, echoing only the
                // requester's socket id as "HubAlive".
                await socket.EmitAsync("HubAlive", jsonAnswer);
            });
            /**********************************************************
            *                                                         *
            *           X2                                            *
            *                                                         *
            ************************************************************/

            //Download X2 results for a date
            socket.On("DownloadX2", data =>
            {
                Console.WriteLine(data);
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                var date = jsonData.GetValue("date").ToString();
                // Only the constructor is called, with the date as a third argument; this callback
                // invokes no method on x2Handler.
                X2Handler x2Handler = new X2Handler(socket, socketId, date);
            });

            //Start X2 handler on its own thread
            socket.On("StartX2", data =>
            {
                var jsonData = Newtonsoft.Json.Linq.JObject.Parse(data.GetValue(0).ToString());
                var socketId = jsonData.GetValue("socket").ToString();
                // X2Handler is built on a new Thread so this callback returns without waiting for
                // it; a new Thread is a foreground thread by default, which keeps the process
                // alive while it runs.
                Thread newThread = new Thread(() =>
                {
                    X2Handler x2Handler = new X2Handler(socket, socketId);
                    // SetSocketId receives the same id the constructor was given.
                    x2Handler.SetSocketId(socketId);
                });
                newThread.Start();

            });

            // Connect once every command has its handler, so that none sent right after the connection is lost
            await socket.ConnectAsync();

        }

        /// <summary>
        /// Appends one UTC-stamped line (msg, a ".", then the exception text) to log.txt, but only
        /// while hasLogged is false. hasLogged is set only after a successful append, so after a
        /// failed write the next call tries again, and because sb was not cleared, that retry
        /// writes the earlier entry too.
        /// </summary>
        void WriteToLog(string msg, string exception)
        {
            try
            {
                if (!hasLogged)
                {
                    // ISO-style UTC timestamp with a 24-hour clock and a literal Z, wrapped in
                    // square brackets.
                    string timestamp = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                    sb.AppendLine(timestamp + msg + "." + exception);
                    System.IO.File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());
                    sb.Clear();
                    this.hasLogged = true;
                }
            }
            catch (Exception e)
            {
                // File errors stop here and are printed to the console, so a failed write does not
                // propagate into the socket callback that called WriteToLog.
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }

        /// <summary>
        /// Reports the version of the assembly holding this code, read from its metadata in dotted
        /// major.minor.build.revision form, together with the guid, as "ehVersion".
        /// </summary>
        void SendVersion(SocketIOClient.SocketIO socket)
        {
            Dictionary<string, object> json = new Dictionary<string, object>();
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            json["version"] = version.ToString();
            json["guid"] = Guid;
            socket.EmitAsync("ehVersion", json);
        }
    }
}
