/*
 * Builds one running copy of the program for the tests. It makes the SQLite and Firebird test
 * databases in a temporary work folder, starts the hub script and the SQL Server stub, copies the
 * built program, rewrites its config to the hub's port and guid, and runs it under mono-service.
 * Only the hub's standard output is collected into a shared line list. Emit writes commands to the
 * hub's standard input, and WaitFor and Answers poll the list for replies matched by socket id,
 * with Answer splitting each line into an event name and its JSON. Dispose kills every started
 * process and deletes the work folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaLix.Tests
{
    // Starts what the program talks to (the hub stand-in, the SQL Server stand-in, test databases on the
    // Firebird server) and the program itself under mono-service, as the README does, pointed at the hub.
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Written into the program's config as its "guid" setting before it starts.
        /// </summary>
        public const string Guid = "5b0f6c3e-1d2a-4c8e-9f41-0a7d2e6b9c13";
        public const string Day = "1796817600000"; // 2026-12-09 12:00 UTC
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A random eight-character suffix keeps separate runs from sharing a folder, and Dispose
        /// deletes the folder with everything in it.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "allalix-tests-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
        /// <summary>
        /// Both ports are picked once per fixture and passed on the command lines of the hub script
        /// and the SQL Server stub.
        /// </summary>
        public readonly int HubPort = FreePort(), SqlPort = FreePort();
        public string App { get { return Path.Combine(Work, "app"); } } // the program, and its working folder
        public readonly string FirebirdPassword = Environment.GetEnvironmentVariable("FIREBIRD_PASSWORD") ?? "masterkey";

        /// <summary>
        /// Guarded by locking the list itself, because output handlers append to it from other
        /// threads while WaitFor reads it.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        private readonly List<Process> processes = new List<Process>();
        private Process hub;
        /// <summary>
        /// Incremented atomically in Send, so every command gets its own socket id.
        /// </summary>
        private int nextSocket;

        public ServiceFixture()
        {
            Directory.CreateDirectory(Work);
            Run("chmod", "777 " + Work); // the Firebird server writes its test databases here
            string data = Path.Combine(Root, "tests", "data");

            MakeSqlite(Path.Combine(Work, "beamchecker.db"), File.ReadAllText(Path.Combine(data, "beamchecker.sql")));
            // Same schema and data as beamchecker.db, with the DBVersion row changed to '2.3'.
            MakeSqlite(Path.Combine(Work, "beamchecker23.db"), File.ReadAllText(Path.Combine(data, "beamchecker.sql")) + "UPDATE DBVersion SET VERSION = '2.3';");
            Directory.CreateDirectory(Path.Combine(Work, "catalogs"));
            MakeSqlite(Path.Combine(Work, "catalogs", "SISoftware.db"), File.ReadAllText(Path.Combine(data, "SISoftware.sql")));
            MakeSqlite(Path.Combine(Work, "catalogs", "DQA3.db"), File.ReadAllText(Path.Combine(data, "dqa3.sql")));
            // The two Firebird databases get the same schema and data and differ only in the
            // version row written to ATLAS_MASTER.
            MakeFirebird("dqa3.fdb", "01.04.03.00");
            MakeFirebird("dqa3v13.fdb", "01.03.00.00");
            File.Copy(Path.Combine(data, "x2-sessions.json"), Path.Combine(Work, "x2-sessions.json"));

            hub = Start("node", Quote(Path.Combine(Root, "stubs", "hub", "hub.js")) + " " + HubPort, null);
            // Waiting for the hub's "listening" line means the hub is up before the program that
            // connects to it is started.
            WaitFor(l => l.StartsWith("listening"));
            Start("mono", Quote(Path.Combine(Root, "stubs", "sqlserver", "bin", "Debug", "net48", "SqlServerStub.exe")) + " " + Quote(Path.Combine(Work, "catalogs")) + " " + SqlPort, null);

            // The program, as built, with its settings pointed at the hub stand-in
            string app = App;
            Run("cp", "-r " + Quote(Path.Combine(Root, "src", "bin", "Debug", "net48")) + " " + Quote(app));
            string config = Path.Combine(app, "AllaLix.exe.config");
            // Only the value attributes of the hubUrl and guid keys are replaced; the rest of the
            // copied config stays as built.
            string settings = Regex.Replace(File.ReadAllText(config), "key=\"hubUrl\" value=\"[^\"]*\"", "key=\"hubUrl\" value=\"http://127.0.0.1:" + HubPort + "\"");
            File.WriteAllText(config, Regex.Replace(settings, "key=\"guid\" value=\"[^\"]*\"", "key=\"guid\" value=\"" + Guid + "\""));
            // With --no-daemon, mono-service stays in the foreground as a child that Stop can
            // kill. X2_SESSIONS points the program at the copied session recording in the work
            // folder.
            Start("mono-service", "--no-daemon -l:" + Quote(Path.Combine(Work, "service.lock")) + " -d:" + Quote(app + "/") + " " + Quote(Path.Combine(app, "AllaLix.exe")),
                new Dictionary<string, string> { { "X2_SESSIONS", Path.Combine(Work, "x2-sessions.json") } });
            // An ehVersion event at the hub shows the program is running and connected. Start-up
            // gets 60 seconds rather than the default 30.
            WaitFor(l => l.StartsWith("ehVersion"), 60);

            // As the hub does once the program is there: listen to the X2 meter
            Emit("StartX2", new JObject { ["socket"] = "x2-listener" });
        }

        public List<string> Lines
        {
            // Returns a copy taken under the lock, so callers can index it while new lines keep
            // arriving.
            get { lock (lines) return lines.ToList(); }
        }

        // Sends a hub command (with a socket id of its own) and returns the first answer of that name, or appError
        public Answer Send(string command, JObject data, string answerName, int seconds = 30)
        {
            // If this is the third Send of the run, the id is "GetMachineList-3" for
            // GetMachineList. The id is also written into the caller's JObject.
            data["socket"] = command + "-" + Interlocked.Increment(ref nextSocket);
            Emit(command, data);
            // If an appError for this socket arrives first, that answer is returned, and its Error
            // holds the message.
            return Answers(data["socket"].ToString(), answerName, 1, seconds)[0];
        }

        /// <summary>
        /// Collects answers of the given name for one socket. It stops as soon as any appError for
        /// that socket arrives, so the list can be shorter than count.
        /// </summary>
        public List<Answer> Answers(string socket, string answerName, int count, int seconds = 30)
        {
            var found = new List<Answer>();
            WaitFor(line =>
            {
                var answer = Answer.Parse(line);
                // Lines that are not of the form "name {json}" parse to null and are skipped.
                if (answer != null && (answer.Name == answerName || answer.Name == "appError") && (string)answer.Data["socket"] == socket) found.Add(answer);
                return found.Count >= count || found.Any(a => a.Name == "appError");
            }, seconds);
            return found;
        }

        public void Emit(string command, JObject data)
        {
            hub.StandardInput.WriteLine(command + " " + data.ToString(Formatting.None));
            hub.StandardInput.Flush();
        }

        public void WaitFor(Func<string, bool> match, int seconds = 30)
        {
            // The scan starts at the first collected line, so answers that arrived before the call
            // are found too.
            int seen = 0;
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                List<string> now = Lines;
                for (; seen < now.Count; seen++)
                {
                    if (match(now[seen])) return;
                }
                Thread.Sleep(50);
            }
            // The message lists at most the last ten hub lines.
            throw new TimeoutException("The hub got no such event in " + seconds + " s. Last events:\n" + string.Join("\n", Lines.Skip(Math.Max(0, Lines.Count - 10))));
        }

        public Process Start(string file, string arguments, Dictionary<string, string> environment)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Work
            };
            if (environment != null)
            {
                foreach (var variable in environment) info.EnvironmentVariables[variable.Key] = variable.Value;
            }
            var process = Process.Start(info);
            // Only the hub's lines are kept. Other processes' output and every error stream are
            // still read, so their redirected pipes keep draining.
            DataReceivedEventHandler collect = (sender, e) =>
            {
                if (e.Data != null && process == hub) lock (lines) lines.Add(e.Data);
            };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
            return process;
        }

        /// <summary>
        /// Kills the process if it is still running and waits up to five seconds. An
        /// InvalidOperationException, as when there is no process to query, is ignored.
        /// </summary>
        public static void Stop(Process process)
        {
            try
            {
                if (!process.HasExited) process.Kill();
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException) { }
        }

        public void Dispose()
        {
            foreach (var process in processes) Stop(process);
            Run("rm", "-rf " + Quote(Work));
        }

        private void MakeFirebird(string file, string version)
        {
            // The script creates the database through the local server as SYSDBA, loads the
            // dqa3.sql schema and data into it, and records the given version in ATLAS_MASTER.
            string script = "CREATE DATABASE 'localhost:" + Path.Combine(Work, file) + "' USER 'SYSDBA' PASSWORD '" + FirebirdPassword + "';\n"
                + File.ReadAllText(Path.Combine(Root, "tests", "data", "dqa3.sql"))
                + "INSERT INTO ATLAS_MASTER VALUES ('" + version + "', '2026-01-01 00:00:00');\nCOMMIT;\n";
            string scriptFile = Path.Combine(Work, file + ".sql");
            File.WriteAllText(scriptFile, script);
            Run("isql-fb", "-q -i " + Quote(scriptFile));
        }

        private static void MakeSqlite(string file, string script)
        {
            using (var connection = new SqliteConnection("Data Source=" + file + ";Version=3"))
            {
                connection.Open();
                // The whole script runs as a single command on one connection.
                new SqliteCommand(script, connection).ExecuteNonQuery();
            }
        }

        private static void Run(string file, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true });
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Output containing "Statement failed" counts as a failure even when the exit code is
            // zero.
            if (process.ExitCode != 0 || error.Contains("Statement failed")) throw new InvalidOperationException(file + " " + arguments + ": " + error);
        }

        /// <summary>
        /// Adds double quotes with no escaping, so the path must not contain any.
        /// </summary>
        public static string Quote(string path)
        {
            return "\"" + path + "\"";
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read and then released
            // for the hub or stub to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "AllaLix.csproj"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    // One event the hub received: its name and its JSON
    public class Answer
    {
        public string Name;
        public JObject Data;

        /// <summary>
        /// Returns null unless the line has a space followed directly by '{'. For "EhX2Results
        /// {...}", Name is "EhX2Results"; a JSON value that is not an object fails the cast.
        /// </summary>
        public static Answer Parse(string line)
        {
            int space = line.IndexOf(' ');
            if (space < 0 || line.Length == space + 1 || line[space + 1] != '{') return null;
            return new Answer { Name = line.Substring(0, space), Data = (JObject)ParseJson(line.Substring(space + 1)) };
        }

        /// <summary>
        /// Null when the answer carries no "error" field.
        /// </summary>
        public string Error { get { return (string)Data["error"]; } }

        // The results, which the program sends as a JSON string
        public JToken Results { get { return ParseJson((string)Data["results"]); } }

        // Dates stay as the program wrote them
        public static JToken ParseJson(string json)
        {
            return JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }
    }

    /// <summary>
    /// xUnit makes one ServiceFixture for all classes marked [Collection("service")] and runs those
    /// classes one after another, so they share the same program and databases.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
