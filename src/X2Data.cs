/*
 * Builds the X2 measurement reply for the hub. DownloadX2 picks a session from a base unit, either
 * one stopping at a given minute or the newest on the day of the last-listed session, then gathers
 * its measurements, metadata from the first measurement that has any, and the unit's identity,
 * firmware and sensors into a JsonResponse, which it serializes and emits as "EhX2Results".
 * DownloadSingleX2 builds the same shape for one measurement and emits "EhX2SingleResults".
 * Failures go through sendError, which emits "appError" and appends to log.txt.
 */
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AllaLix.X2;
using X2Sdk.Devices;
using X2Sdk.Models;

namespace AllaLix
{
    class X2Data
    {

        /// <summary>
        /// Reply shared by every call on this instance: the constructor stores the socket id,
        /// sendError adds "error" and the downloads add "results". Keys are never removed, so a
        /// later emit still carries keys set earlier.
        /// </summary>
        Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        /// <summary>
        /// Static, so each new X2Data replaces the socket used by every instance, including ones
        /// created earlier.
        /// </summary>
        static SocketIO WebSocket;
        StringBuilder sb = new StringBuilder();
        string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;
        public X2Data(SocketIO socket, string socketId)
        {
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }

        /// <summary>
        /// A null baseUnit sends "X2 is not connected" and nothing else; otherwise exactly one of
        /// "EhX2Results" or "appError" is emitted.
        /// </summary>
        public void DownloadX2(string testDate, BaseUnit baseUnit)
        {
            JsonResponse ResultsObj = new JsonResponse();
            if (baseUnit == null)
            {
                sendError("X2 is not connected", "");
            }
            else
            {
                try
                {
                    // Starts from the last entry in the session list; an empty list makes Last
                    // throw, which lands in the catch below.
                    MeasurementSession session = baseUnit.ReadSession(baseUnit.ReadSessionList().Last().Key);
                    bool foundMatch = false;
                    // A testDate of length 0 or 1 counts as no date; longer values must parse
                    // exactly with the format below.
                    if (testDate.Length > 1)
                    {
                        // Dashes become slashes so both separators parse; "H" accepts a one- or
                        // two-digit hour, so "7:05" and "17:05" both match, but minutes need two
                        // digits.
                        var tmpDate = testDate.Replace("-", "/");
                        var testDateTime = DateTime.ParseExact(tmpDate, "yyyy/MM/dd H:mm", CultureInfo.InvariantCulture);                    //Last X2 scan is not neccesarily the last acquired

                        Console.WriteLine("Searching for measurements");
                        // Walks the list from the end backwards. A match needs the same month,
                        // day, hour and minute with a year no earlier than the target, and seconds
                        // are ignored. The scan stops at the first session from an earlier year.
                        for (int i = baseUnit.ReadSessionList().Count - 1; i >= 0; i--)
                        {
                            var tmpSession = baseUnit.ReadSession(baseUnit.ReadSessionList()[i].Key);
                            if (tmpSession.StopDate.Year >= testDateTime.Year)
                            {
                                if (tmpSession.StopDate.Month == testDateTime.Month && tmpSession.StopDate.Day == testDateTime.Day &&
                                    tmpSession.StopDate.Hour == testDateTime.Hour && tmpSession.StopDate.Minute == testDateTime.Minute)
                                {
                                    foundMatch = true;
                                    session = tmpSession;
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        //Find latest session on the current day
                        for (int i = baseUnit.ReadSessionList().Count - 1; i >= 0; i--)
                        {
                            var tmpSession = baseUnit.ReadSession(baseUnit.ReadSessionList()[i].Key);
                            if (tmpSession.StopDate.Day == session.StopDate.Day)
                            {
                                if (tmpSession.StopDate.Ticks >= session.StopDate.Ticks)
                                {
                                    foundMatch = true;
                                    session = tmpSession;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }


                    // An empty testDate always goes on; otherwise only a found match does.
                    if (foundMatch || testDate.Length < 1)
                    {
                        ResultsObj.measurements = new List<Measurement>();
                        ResultsObj.measurementSession = session;

                        Console.WriteLine(session.Measurements.Count.ToString() + " measurements found in session");
                        Console.WriteLine("Getting data");
                        // Metadata comes from the first measurement whose Metadata has children;
                        // getMetaData then turns false, so later measurements add none.
                        bool getMetaData = true;
                        ResultsObj.metadata = new List<MetaValue>();
                        foreach (var measurementName in session.Measurements)
                        {
                            var measurement = baseUnit.ReadMeasurement(session.Id, measurementName);
                            {
                                if (getMetaData && measurement.Metadata.HasChildren)
                                {
                                    foreach (Metadata child in measurement.Metadata.Children)
                                    {
                                        MetaValue newMetaValue = new MetaValue();
                                        // Each key is checked before the NamedString cast, so a
                                        // missing key leaves that field unset while the present
                                        // ones are copied.
                                        if (child["SerialNumber"] != null)
                                        {
                                            newMetaValue.serialNumber = ((NamedString)child["SerialNumber"]).Text;
                                        }
                                        if (child["FWVersion"] != null)
                                        {
                                            newMetaValue.firmware = ((NamedString)child["FWVersion"]).Text;
                                        }
                                        if (child["App"] != null)
                                        {
                                            newMetaValue.app = ((NamedString)child["App"]).Text;
                                        }
                                        if (child["Calibration"] != null)
                                        {
                                            newMetaValue.calibration = ((NamedString)child["Calibration"]).Text;
                                        }
                                        ResultsObj.metadata.Add(newMetaValue);
                                    }
                                    getMetaData = false;
                                }
                                // Identity, firmware and sensors are rebuilt on every pass with
                                // the same values; a session with no measurements leaves them
                                // unset and sends an empty measurement list.
                                ResultsObj.identity = baseUnit.Identity;
                                ResultsObj.firmware = baseUnit.Firmware;
                                ResultsObj.sensors = new List<Sensor>();
                                foreach (Sensor sensor in baseUnit.Sensors)
                                {
                                    ResultsObj.sensors.Add(sensor);
                                }
                                ResultsObj.measurements.Add(measurement);
                            }
                        }
                    }
                    else
                    {
                        sendError("Did not find measurements from specified time/date", "");
                        return;
                    }
                    Console.WriteLine("Finished getting data");
                }   
                catch (Exception e)
                {
                    // The hub gets the exception message plus a restart hint; the full exception
                    // text goes to the log.
                    sendError(e.Message + " Please restart the Equipment Hub and try again.", e.ToString());
                    return;
                }
                // "results" holds the response serialized to a JSON string, nested as text inside
                // the emitted object.
                jsonAnswer["results"] = Newtonsoft.Json.JsonConvert.SerializeObject(ResultsObj);
                WebSocket.EmitAsync("EhX2Results", jsonAnswer);
            }
        }

        /// <summary>
        /// Takes metadata from every child of the one measurement given, not just the first
        /// measurement that has any. A null measurement or baseUnit throws inside the try and is
        /// reported only as a generic error, and measurementSession is never set.
        /// </summary>
        public void DownloadSingleX2(Measurement measurement, BaseUnit baseUnit)
        {
            JsonResponse ResultsObj = new JsonResponse();
            try
            {
                ResultsObj.measurements = new List<Measurement>();
                ResultsObj.measurements.Add(measurement);

                ResultsObj.metadata = new List<MetaValue>();
                {
                    if (measurement.Metadata.HasChildren)
                    {
                        foreach (Metadata child in measurement.Metadata.Children)
                        {
                            MetaValue newMetaValue = new MetaValue();
                            if (child["SerialNumber"] != null)
                            {
                                newMetaValue.serialNumber = ((NamedString)child["SerialNumber"]).Text;
                            }
                            if (child["FWVersion"] != null)
                            {
                                newMetaValue.firmware = ((NamedString)child["FWVersion"]).Text;
                            }
                            if (child["App"] != null)
                            {
                                newMetaValue.app = ((NamedString)child["App"]).Text;
                            }
                            if (child["Calibration"] != null)
                            {
                                newMetaValue.calibration = ((NamedString)child["Calibration"]).Text;
                            }
                            ResultsObj.metadata.Add(newMetaValue);
                        }
                    }
                    ResultsObj.identity = baseUnit.Identity;
                    ResultsObj.firmware = baseUnit.Firmware;
                    ResultsObj.sensors = new List<Sensor>();
                    foreach (Sensor sensor in baseUnit.Sensors)
                    {
                        ResultsObj.sensors.Add(sensor);
                    }
                }
            }
            catch (Exception e)
            {
                sendError("Error while getting measurements", e.ToString());
                return;
            }
            jsonAnswer["results"] = Newtonsoft.Json.JsonConvert.SerializeObject(ResultsObj);
            WebSocket.EmitAsync("EhX2SingleResults", jsonAnswer);
        }
        /// <summary>
        /// Sets "error" on the shared reply and emits it as "appError", then appends the message
        /// and exception text to log.txt without a timestamp. Unlike WriteToLog in Service1.cs, it
        /// writes on every call.
        /// </summary>
        void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            sb.AppendLine(msg);
            sb.AppendLine(exception);
            System.IO.File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());
            sb.Clear();
        }
    }
}
