/*
 * Answers socket requests for PIPSpro data. Each public method queries the SISoftware database
 * through the one SQLServerReader built in the constructor, serializes the result to a JSON string
 * under the "results" key of the answer dictionary, and emits that dictionary on a named event.
 * The dictionary holds the socket id given at construction, so every reply and every error is
 * tagged with it. Failures go through sendError, which adds an "error" key, emits "appError" and
 * appends a timestamped line to log.txt in the application base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using SocketIOClient;

namespace AllaLix.PIPSpro
{
    class PIPSProHandler
    {

        private SQLServerReader dbReader = null;
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIOClient.SocketIO WebSocket = null;
        private StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public PIPSProHandler(string PIPSProServer,string PIPSProUser,string PIPSProPassword, string PIPSProTrustedConnection, SocketIOClient.SocketIO socket,string socketId)
        {
            WebSocket = socket;
            jsonAnswer.Add("socket", socketId);
            dbReader = new SQLServerReader(PIPSProServer, "SISoftware", PIPSProUser, PIPSProPassword, PIPSProTrustedConnection);
        }

        private string connect() {
            return "";
        }

        private void close(){ }


        public void DownloadPIPSPro(string room, string date)
        {
            int linacID = -1;

            try
            {
                // The room must parse as a 16-bit integer: "12" gives 12, while text such as "A1"
                // or an out-of-range "40000" is reported as an error and nothing is queried.
                linacID = short.Parse(room);
            }
            catch (Exception)
            {
                Console.WriteLine("Error: Unable to get linac ID for PIPSpro query " + room);
                sendError("Unable to get linac ID for PIPSpro query " + room, "");
                return;
            }

            DateTime unixEpoch = new DateTime(1970, 01, 01, 0, 0, 0);
            // date is milliseconds since the Unix epoch, so "86400000" lands exactly one day after
            // it.
            DateTime todayDate = unixEpoch.AddMilliseconds(long.Parse(date));

            // The query window is that whole calendar day, from midnight to 23:59:59, and the
            // reader matches both ends with >= and <=.
            DateTime startDate = new DateTime(todayDate.Year, todayDate.Month, todayDate.Day, 0, 0, 0);
            DateTime endDate = new DateTime(todayDate.Year, todayDate.Month, todayDate.Day, 23, 59, 59);

            DataResponse _dataResponse = new DataResponse();

            _dataResponse.dateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            try
            {
                _dataResponse.stereotacticResult = dbReader.getStereotacticResult(linacID, startDate, endDate);
                _dataResponse.radLightResult = dbReader.getRadiationLightFieldResult(linacID, startDate, endDate);
                _dataResponse.starshotResult = dbReader.getStarshotResults(linacID, startDate, endDate);
            }
            catch (Exception e)
            {
                sendError("Unable to get data from PIPSpro (" + dbReader.Error + ")", e.ToString());
                return;
            }

            // The reader methods catch their own exceptions and leave the message in Error, so
            // failures are reported here; any rows they collected before failing are still emitted
            // below.
            if (dbReader.Error != null && dbReader.Error.Length > 0 && dbReader.Error != "") {
                sendError(dbReader.Error, "");
            }


            // The response is nested as a JSON string, not as an object, inside the emitted
            // dictionary.
            jsonAnswer.Add("results", JsonConvert.SerializeObject(_dataResponse));
            WebSocket.EmitAsync("EhDownloadPIPSPro", jsonAnswer);
        }

        public void GetMachineList()
        {
            MachineResponse _response = new MachineResponse();

            _response.dateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            _response.errorCode = "";

            try
            {
                List<Machine> machines = dbReader.getMachines();
                _response.machines = machines;
            }
            catch (Exception e)
            {
                // getMachines rethrows its failures, so unlike the report queries its errors
                // arrive in this catch.
                sendError("Unable to retrieve list of machines from PIPSpro database (" + dbReader.Error + ")", e.ToString());
                return;
            }



            jsonAnswer.Add("results", JsonConvert.SerializeObject(_response));
            WebSocket.EmitAsync("EhGetMachineList", jsonAnswer);
        }

        public void CheckConnection() {
            if (dbReader.CheckConnection())
            {
                WebSocket.EmitAsync("EhCheckPIPSProConnection", jsonAnswer);
            }
            else {
                sendError("Unable to connect to PIPSpro database (" + dbReader.Error + ")","");
            }
        }

        private void sendError(string msg,string exception)
        {
            jsonAnswer.Add("error", msg);
            WebSocket.EmitAsync("appError", jsonAnswer);

            /* Add time stamp on Log file */
            WriteToLog(msg,exception);
        }

        private void WriteToLog(string msg,string exception)
        {
            try
            {
                string strTime = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";

              
     
                // Each entry is one line: message "X" with no exception text becomes "[timestamp]
                // X.".
                sb.AppendLine(strTime + msg + "." + exception);
                File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());


                // Clearing stops earlier entries from being written again; if the append throws,
                // this step is skipped and the line stays queued ahead of the next entry.
                sb.Clear();
            }
            catch (Exception e)
            {
                // Logging failures reach only the console, so a failed write does not escape
                // WriteToLog.
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }

        }
    }
}
