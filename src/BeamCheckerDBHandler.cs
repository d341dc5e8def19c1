/*
 * Serves database queries over a Socket.IO connection. Each public method asks an AccessReader for
 * rooms or machine measurements and passes the list to SendRooms or SendMachines, which emit it
 * under a named event. Every message is the one shared jsonAnswer dictionary, which carries the
 * socket id given to the constructor. Keys written by one call, such as "variable" or "error",
 * stay in that dictionary and go out with later messages. When the reader returns null or reports
 * an Error, "appError" is emitted instead and a line is appended to log.txt in the application's
 * base folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AllaLix.BeamChecker;
using Newtonsoft.Json;

namespace AllaLix
{
    class BeamCheckerDBHandler
    {
        private AccessReader dbReader = null;
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIOClient.SocketIO WebSocket = null;
        private StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public BeamCheckerDBHandler(string databasePath, string databasePassword, SocketIOClient.SocketIO socket, string socketId)
        {
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
            dbReader = new AccessReader(databasePath, databasePassword);
        }

        public string CheckConnection(string serial)
        {
            return dbReader.ConfirmConnetion(serial);
        }

        public void ListRoomsAndEnergies(string serial, string variable)
        {
            SendRooms("EhListRoomsAndEnergies", dbReader.getRoomsAndEnergies(serial), variable);
        }

        public void GetDynamicDelivery(string serial, string variable)
        {
            SendRooms("EhGetDynamicQABCDelivery", dbReader.getDynamicDeliveryRooms(serial), variable);
        }

        public void DownloadBeamChecker(string serial, string date, bool ignoreOmit)
        {
            SendMachines("EhDownloadBeamChecker", dbReader.getMultiMachineMeasurements(serial, ConvertToDate(date), ignoreOmit));
        }

        public void DownloadDynamicQABC(string serial, string date)
        {
            SendMachines("EhDownloadDynamicQABC", dbReader.getDynamicMeasurementResults(serial, ConvertToDate(date)));
        }

        private void SendRooms(string answerName, List<Room> rooms, string variable)
        {
            // A null list or an Error recorded by the reader both lead to appError. The message is
            // the reader's Error, which is null when only the list was missing.
            if (rooms == null || dbReader.Error != null)
            {
                sendError(dbReader.Error, "");
                return;
            }
            RoomsEnergiesResponse response = new RoomsEnergiesResponse { rooms = rooms, errorCode = "" };
            jsonAnswer["variable"] = variable;
            // The response is serialized to a JSON string first, so "results" arrives as text
            // inside the emitted object and the receiver must parse it again.
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);
            WebSocket.EmitAsync(answerName, jsonAnswer);
        }

        private void SendMachines(string answerName, List<Machine> machines)
        {
            if (machines == null || dbReader.Error != null)
            {
                sendError(dbReader.Error, "");
                return;
            }
            JsonResponse response = new JsonResponse
            {
                dateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                machines = machines,
                errorCode = ""
            };
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);
            WebSocket.EmitAsync(answerName, jsonAnswer);
        }

        private DateTime ConvertToDate(string date)
        {
            DateTime unixEpoch = new DateTime(1970, 01, 01, 0, 0, 0);
            // The text must parse as a long, or long.Parse throws. For example, "86400000" adds
            // one day and gives 1970-01-02 00:00.
            return unixEpoch.AddMilliseconds(long.Parse(date));
        }

        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            WriteToLog(msg, exception);
        }

        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string strTime = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                // sb is cleared only after a successful write. A line that failed to be written
                // stays in sb and goes out together with the next one.
                sb.AppendLine(strTime + msg + "." + exception);
                File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());
                sb.Clear();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }
    }
}
