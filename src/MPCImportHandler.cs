/*
 * Finds result files in measurement folders whose names carry a serial number and a timestamp, and
 * sends them base64-encoded inside JSON over a Socket.IO connection. DownloadMPCImport turns an
 * epoch-millisecond string into a DateTime. SerializeMPCFilesByDirectory walks the "*SN*"
 * subfolders and keeps those whose parsed day and serial number match, and SerializeFile wraps
 * each matching file. Every emit reuses the jsonAnswer dictionary, which carries the socket id
 * given to the constructor. Failures go through sendError, which emits "appError" and appends a
 * line to log.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using SocketIOClient;
using System.Text;
using Newtonsoft.Json;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace AllaLix
{
    internal class MPCImportHandler
    {
        /// <summary>
        /// Shared payload for every emit. The keys "socket", "results" and "error" are overwritten
        /// in place, so an "error" set once stays in later messages from the same instance.
        /// </summary>
        private Dictionary<string, Object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        /// <summary>
        /// Buffer for one log entry; it is cleared only after a successful write.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Base directory of the application; "log.txt" is appended to this string directly to form
        /// the log path.
        /// </summary>
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public MPCImportHandler(SocketIO socket, string socketId)
        {
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }

        public void DownloadMPCImport(string fileName, string mpcDirectory, int serialNumber, string dateString, bool recursiveSearch)
        {
            DirectoryInfo masterFolder = new DirectoryInfo(mpcDirectory);
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
            // dateString holds milliseconds since the Unix epoch. Int64.Parse throws on
            // non-numeric text, and nothing in this method catches that.
            DateTime dt = epoch.AddMilliseconds(Int64.Parse(dateString));

            // Only the calendar day of dt matters, because folders are compared on .Date.
            string mpcResults = this.SerializeMPCFilesByDirectory(masterFolder, fileName, dt, serialNumber, recursiveSearch);
            jsonAnswer["results"] = mpcResults;
            // A reply is sent even after a lookup failure; in that case "results" is an empty
            // string and an "appError" emit has already gone out.
            WebSocket.EmitAsync("EhDownloadMPCImport", jsonAnswer);
        }

        public string SerializeMPCFilesByDirectory(DirectoryInfo masterFolder, string resultFileName, DateTime recoveryDate, int serialNumber, bool recurse = false)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(masterFolder.FullName);
                List<SerializedFile> serializedFiles = new List<SerializedFile>();
                SearchOption opt;
                if (recurse)
                {
                    opt = SearchOption.AllDirectories;
                }
                else
                {
                    opt = SearchOption.TopDirectoryOnly;
                }
                // Only folders whose names contain "SN" are considered. With recurse set, nested
                // folders at any depth are included.
                foreach (var dir in di.EnumerateDirectories("*SN*",opt))
                {
                    // A try block per folder, so that one unreadable folder or file is reported
                    // and the remaining folders are still scanned.
                    try
                    {
                        DateTime foldersDate = ParseDirectoryNameForDate(dir.Name);
                        // A folder without a parseable timestamp gets year 1, so it is skipped
                        // unless the requested day is that same day.
                        if(foldersDate.Date == recoveryDate.Date)
                        {
                            int foldersSn = ParseDirectoryNameForSN(dir.Name);

                            if (foldersSn == serialNumber)
                            {
                                // resultFileName may be a wildcard pattern. Only files directly
                                // inside the matching folder are taken.
                                foreach (var resultFile in dir.EnumerateFiles(resultFileName,SearchOption.TopDirectoryOnly))
                                {
                                    // put in a wrapper class
                                    SerializedFile serializedFile = SerializeFile(resultFile);

                                    // add to list
                                    serializedFiles.Add(serializedFile);
                                }
                            }
                        }                        
                    }
                    catch(Exception ex)
                    {    
                        sendError("Error while reading MPC Import files of " + dir.Name + ".", ex.Message.ToString());
                    }
                }
                //serialize the final object
                return JsonConvert.SerializeObject(serializedFiles, Formatting.Indented);
            }
            catch (Exception ex)
            {
                sendError("Error while looking up MPC Import files.", ex.Message.ToString());
                // An empty string, not "[]", tells the receiver that the lookup itself failed.
                return "";
            }
            
        }

        private static string GetParentFolderName(FileInfo f)
        {
            return f.Directory.Name;
        }

        /// <summary>
        /// Takes the first case-sensitive "SN" followed by digits and strips the two-letter prefix;
        /// for example, "Run_SN1234_x" gives 1234. Returns -1 when there is no such run or when the
        /// digits overflow an int.
        /// </summary>
        private static int ParseDirectoryNameForSN(string parentFolderName)
        {
            Match m = Regex.Match(parentFolderName, @"SN[\d]+");

            if (m.Success == true)
            {
                bool parsed = Int32.TryParse(m.Value.Substring(2, m.Value.Length - 2), out int val);
                if (parsed)
                {
                    return val;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Looks for a hyphen followed by fourteen digits, optionally split by hyphens into year,
        /// month, day, hour, minute and second groups. The leading hyphen and all separators are
        /// removed, and the rest is parsed as yyyyMMddHHmmss. When nothing matches, or when a value
        /// is out of range such as month 13, it returns the year-1 DateTime instead of throwing.
        /// </summary>
        private static DateTime ParseDirectoryNameForDate(string parentFolderName)
        {
            Match m = Regex.Match(parentFolderName, @"\-\d{4}-?\d{2}-?\d{2}-?\d{2}-?\d{2}-?\d{2}");
            if (m.Success == true)
            {

                string dateString = m.Value.Substring(1, m.Value.Length - 1).Replace("-", "");
                bool parsed = DateTime.TryParseExact(dateString, "yyyyMMddHHmmss",null, System.Globalization.DateTimeStyles.None, out DateTime dateTime);
                if (parsed)
                {
                    return dateTime;
                }
                else
                {
                    return new DateTime(1, 1, 1);
                }
            }
            else
            {
                return new DateTime(1, 1, 1); ;
            }
        }

        /// <summary>
        /// Reads the whole file into memory and base64-encodes it. The name it gives is the parent
        /// folder name plus ".csv", not the file's own name, so two matching files in one folder
        /// get the same filename.
        /// </summary>
        private static SerializedFile SerializeFile(FileInfo f)
        {
            
            //get file name
            string filename = GetParentFolderName(f) + ".csv";

            //read in as byte array
            byte[] data = File.ReadAllBytes(f.FullName);

            // convert it to a base 64 string
            string b64data = Convert.ToBase64String(data);

            // create wrapper class
            SerializedFile sf = new SerializedFile
            {
                filename = filename,
                filedata = b64data
            };
            return sf;
        }

        /// <summary>
        /// Emits the combined message on "appError" with the shared payload, then records it
        /// locally.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = (msg + " " + exception);
            WebSocket.EmitAsync("appError", jsonAnswer);
            WriteToLog(msg, exception);
        }

        /// <summary>
        /// A failed log write is only printed to the console and never rethrown, so error reporting
        /// cannot throw. If the write fails, the line stays in sb and is written again together
        /// with the next entry.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string eventString = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(eventString + msg + "." + exception);
                File.AppendAllText(ProjectFilePath + @"log.txt", sb.ToString());
                sb.Clear();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }
    }

    /// <summary>
    /// Wire format for one file: the filename and its base64 content, serialized by field name.
    /// </summary>
    public class SerializedFile
    {
        public string filename;
        public string filedata;        
    }
}
