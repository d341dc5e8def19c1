/*
 * Reads PTW Quickcheck XML trend exports from a folder and answers two Socket.IO requests.
 * GetSettings collects the distinct treatment units and, for each unit, the energy profiles from
 * all matching files. It merges rooms by name as each file is read, then emits one combined
 * Message. GetTrends emits the TrendData elements for one unit and one day, with one emit per file
 * that has matches, or a single empty result if no file does. Every emit reuses the jsonAnswer
 * dictionary seeded with the socket id. Exceptions go to the console, to "appError" and to
 * log.txt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SocketIOClient;
using System.Text;
using Newtonsoft.Json;
using System.Xml.Linq;
using System.Xml.XPath;

namespace AllaLix
{
    internal class PTWQuickcheckHandler
    {
        private Dictionary<string, Object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        private StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;
        public PTWQuickcheckHandler(SocketIO socket, string socketId)
        {
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }

        public void GetSettings(string fileWildcard, string quickcheckFolder, string variable)
        {
            // Echoed back so the client can tie the answer to its request. The value stays in
            // jsonAnswer for later emits as well.
            jsonAnswer["variable"] = variable;            

            List<String> allTreatmentUnits = new List<String>();
            List<PTWQCVInvestigation.Room> allRooms = new List<PTWQCVInvestigation.Room>();
            try
            {   
                DirectoryInfo di = new DirectoryInfo(quickcheckFolder);
                DirectoryInfo masterFolder = new DirectoryInfo(di.FullName);
                // The wildcard applies to the top folder only. Files are processed in enumeration
                // order, which decides the order of the units and rooms.
                var fileList = masterFolder.EnumerateFiles(fileWildcard, SearchOption.TopDirectoryOnly);

                foreach (var dataFile in fileList)
                {
                    XDocument qc_trends = XDocument.Load(dataFile.FullName);

                    // get TU strings from files early and save in a list to return

                    List<String> tUsFromFile = GetAllTreatmentUnits(qc_trends).ToList();
                    // Except keeps only units not yet collected, so allTreatmentUnits holds no
                    // duplicates across files.
                    allTreatmentUnits.AddRange(tUsFromFile.Except(allTreatmentUnits));

                    //method should take an XDocument, parse and find all trend data and return a collection of rooms containing unique settings

                    IEnumerable<PTWQCVInvestigation.Room> rooms = GetRoomsFromTrendData(qc_trends, tUsFromFile);

                    //add missing energies from current file to total file
                    if (allRooms.Count > 0)
                    {
                        // Later files are merged into the rooms collected from earlier files
                        // rather than appended, so a unit that appears in several files yields one
                        // room.
                        addMissingEnergiesFromOtherFiles(allRooms, rooms);
                    }else
                    {
                        // The first file that yields rooms seeds the list directly. A file with no
                        // TrendData leaves allRooms empty, and the next file seeds it instead.
                        foreach (var room in rooms)
                        {
                            allRooms.Add(room);
                        }
                    }
                }
                // send serialized settings to node wrapper 

                Message m = new Message();
                m.rooms = allRooms;
                m.units = allTreatmentUnits;

                // The Message is serialized to a string and stored as a string value, so the
                // client receives JSON inside JSON.
                jsonAnswer["results"] = JsonConvert.SerializeObject(m);
                WebSocket.EmitAsync("EhGetAllTreatmentUnitsPTWQuickcheck", jsonAnswer);
            }
            catch (Exception ex)
            {                
                // Any exception, including malformed XML in a single file, aborts the whole
                // request, and no partial settings are emitted.
                Console.WriteLine(ex.Message);
                sendError("Error while looking up units or energies for PTW Quickcheck.", ex.Message.ToString());
            }
        }

        /// <summary>
        /// Payload for GetSettings: the rooms with their energy profiles, and the flat list of unit
        /// names.
        /// </summary>
        public class Message
        {
            public IEnumerable<PTWQCVInvestigation.Room> rooms;
            public List<String> units;
        }

        public void GetTrends(string fileWildcard, string quickcheckFolder, string dateString, string unit)
        {
            try
            {
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
                // Same epoch-millisecond conversion as for MPC imports; only the calendar day is
                // used when records are filtered.
                DateTime dt = epoch.AddMilliseconds(Int64.Parse(dateString));

                DirectoryInfo di = new DirectoryInfo(quickcheckFolder);
                DirectoryInfo masterFolder = new DirectoryInfo(di.FullName);
                var fileList = masterFolder.EnumerateFiles(fileWildcard, SearchOption.TopDirectoryOnly);

                bool wroteResults = false;

                foreach (var dataFile in fileList)
                {
                    XDocument qc_trends = XDocument.Load(dataFile.FullName);

                    // The workList argument is passed empty, and GetTrendRecords does not read it.
                    IEnumerable<XElement> trendTests = GetTrendRecords(qc_trends, dt, unit, "");
                    string testListSerialized = JsonConvert.SerializeObject(trendTests, Formatting.Indented);

                    // An empty sequence serializes to "[]", which is two characters long, so this
                    // check passes only when at least one record matched.
                    if (testListSerialized.Length > 4)
                    {
                        Console.WriteLine(testListSerialized);
                        wroteResults = true;
                        jsonAnswer["results"] = testListSerialized;
                        // Each file with matches gets its own emit, so the client may receive
                        // several results for one request.
                        WebSocket.EmitAsync("EhDownloadPTWQuickcheck", jsonAnswer);
                    }
                }
                // Ensures exactly one reply when no file had a matching record.
                if (!wroteResults)
                {
                    jsonAnswer["results"] = "";
                    WebSocket.EmitAsync("EhDownloadPTWQuickcheck", jsonAnswer);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                sendError("Error while looking up trend data for PTW Quickcheck.", ex.Message.ToString());
            }
        }

        /// <summary>
        /// For each incoming room, looks for a collected room with the same RoomName. On a match,
        /// the incoming room is dropped and only the energies not already present (compared with
        /// Equals) are appended to the collected room. A room with no name match is added whole
        /// after the inner loop ends, so allRooms is not changed while it is being iterated.
        /// Example: collected room "A" holds E1 and E2, and incoming "A" holds E2 and E3;
        /// afterwards, "A" holds E1, E2 and E3.
        /// </summary>
        private void addMissingEnergiesFromOtherFiles(List<PTWQCVInvestigation.Room> allRooms, IEnumerable<PTWQCVInvestigation.Room> rooms)
        {
            foreach (var room in rooms)
            {
                PTWQCVInvestigation.Room targetRoom = room;
                foreach (var roomFromRooms in allRooms)
                {                    
                    if (room.RoomName == roomFromRooms.RoomName)
                    {
                        targetRoom = null;
                        //copy over missing settings
                        foreach(var newEnergy in room.Energies)
                        {
                            bool notInOrigionalEnnergies = true;
                            foreach (var testOrig in roomFromRooms.Energies)
                            {
                                if (testOrig.Equals(newEnergy))
                                {
                                    notInOrigionalEnnergies = false;
                                }
                            }
                            if (notInOrigionalEnnergies)
                            {
                                roomFromRooms.Energies.Add(newEnergy);
                            }
                        }                       
                    }
                }
                if(targetRoom != null)
                {
                    allRooms.Add(targetRoom);
                }
            }
        }

        /// <summary>
        /// Reads the TreatmentUnit text from the admin values of each TrendData and returns each
        /// name once. If a TrendData lacks that element, XPathSelectElement returns null and .Value
        /// throws, which aborts the caller's request.
        /// </summary>
        private static IEnumerable<string> GetAllTreatmentUnits(XDocument qcwDoc)
        {
            List<String> retval = new List<string>();
            IEnumerable<XElement> trendElements = qcwDoc.Descendants("TrendData");
            string adminValueXPath = "./Worklist/AdminData/AdminValues/";
            foreach (XElement td in trendElements)
            {
                retval.Add(td.XPathSelectElement(adminValueXPath + "TreatmentUnit").Value);
            }
            return retval.Distinct();
        }

        /// <summary>
        /// Builds one Room per unit, in the order of treatmentUnits. Each room gets one
        /// EnergyProfile per TrendData of that unit, built from its AdminValues element and its
        /// worklist name. Duplicates are removed by Distinct, using EnergyProfile's own equality.
        /// </summary>
        private static IEnumerable<PTWQCVInvestigation.Room> GetRoomsFromTrendData(XDocument qcwDoc, List<String> treatmentUnits)
        {
            List<PTWQCVInvestigation.Room> roomList = new List<PTWQCVInvestigation.Room>();
            string adminValueXPath = "./Worklist/AdminData/AdminValues";
            // n is pre-incremented, so the first room gets number 1.
            int n = 0;
            foreach (var thisTU in treatmentUnits)
            {
                var trendDataList = from td in qcwDoc.Descendants("TrendData")
                                    where td.XPathSelectElement(adminValueXPath + "/TreatmentUnit").Value == thisTU
                                    select td;

                List<PTWQCVInvestigation.EnergyProfile> epList = new List<PTWQCVInvestigation.EnergyProfile>();

                foreach (XElement tdn in trendDataList)
                {

                    XElement xAdmin = tdn.XPathSelectElement(adminValueXPath);
                    XElement xWorklistName = tdn.XPathSelectElement("./ Worklist/Name");
                    epList.Add(new PTWQCVInvestigation.EnergyProfile(xAdmin, xWorklistName.Value));
                }
                
                epList = epList.Distinct().ToList();
                PTWQCVInvestigation.Room r = new PTWQCVInvestigation.Room(++n, thisTU, epList);
                roomList.Add(r);
            }

            return roomList;
        }

        /// <summary>
        /// Keeps the TrendData elements whose "date" attribute, parsed with the current culture,
        /// falls on the same day as trendDate and whose unit matches exactly. The query is lazy, so
        /// parsing happens when the caller serializes the result. Any exception from a missing
        /// attribute or a bad date is therefore raised inside the caller's try.
        /// </summary>
        private static IEnumerable<XElement> GetTrendRecords(XDocument qcwDoc, DateTime trendDate, string treatmentUnit, string workList)
        {
            
            string adminValueXPath = "./Worklist/AdminData/AdminValues/";
            IEnumerable<XElement> trendReport = (
                from td in qcwDoc.Descendants("TrendData")
                where DateTime.Parse(td.Attribute("date").Value).Date == trendDate.Date
                       && td.XPathSelectElement(adminValueXPath + "TreatmentUnit").Value == treatmentUnit                       
                select td);
            return trendReport;
        }
        
        /// <summary>
        /// Emits the combined message on "appError" with the shared payload, then appends it to the
        /// log file.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = (msg + " " + exception);
            WebSocket.EmitAsync("appError", jsonAnswer);
            WriteToLog(msg, exception);
        }

        /// <summary>
        /// A failed log write is only printed to the console. If it fails, the entry stays in sb
        /// and is repeated with the next successful write.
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
}
