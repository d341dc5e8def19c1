/*
 * Runs a measuring instrument over a serial port on requests from a Socket.IO client. GetResults
 * opens the port and writes a short command. For button and mode commands it closes the port right
 * away; otherwise it leaves the port open for replies. portSerial_DataReceived gathers replies
 * until enough carriage-return-terminated ones have arrived, then emits them and closes the port.
 * Every log line and error is both emitted over the socket and appended to log.txt in the
 * application's base directory. The jsonAnswer dictionary holds the socket id, is shared by all
 * emits, and is locked where the receive handler and callers may use it at the same time.
 */
using System;
using System.IO;
using System.IO.Ports;
using SocketIOClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text;


namespace AllaLix
{
    class FlukeHandler
    {
        public string SerialPort
        {
            get;
            set;
        }
        public FlukeHandler(string serialPort, SocketIOClient.SocketIO socket, string socketId)
        {
            SerialPort = serialPort;
            this.WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }
        /// <summary>
        /// RxString holds only the latest chunk, while RxTemp accumulates the chunks until the
        /// reply is complete.
        /// </summary>
        private string RxString = "";
        private string RxTemp = "";
        /// <summary>
        /// The number of carriage-return-terminated replies to wait for. InstrumentInfo sets it to
        /// 5.
        /// </summary>
        private int RepliesAwaited = 1;
        private SerialPort portSerial = null;
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIOClient.SocketIO WebSocket = null;
        private StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;


        /// <summary>
        /// Returns false only when Open throws IOException or UnauthorizedAccessException, and
        /// other exceptions propagate. If Open returns but the port is not open, an error is sent
        /// and true is still returned.
        /// </summary>
        private bool connect()
        {
            portSerial = new SerialPort();
            portSerial.BaudRate = 9600;
            portSerial.Handshake = Handshake.XOnXOff;
            portSerial.Encoding = Encoding.GetEncoding(28591); // Latin-1: the Down button's "Ä" is one byte
            // The handler is attached before Open so that no early data is lost.
            portSerial.DataReceived += portSerial_DataReceived;
            portSerial.PortName = SerialPort;

            try
            {
                sendLog("Trying to open serial port");
            
                portSerial.Open();
            }
            catch (Exception ioex) when (ioex is IOException || ioex is UnauthorizedAccessException)
            {
                sendError("Error opening serial port " + ioex.Message, ioex.Message);
                return false;
            }

            if (portSerial.IsOpen)
            {
                Console.WriteLine("Serial port " + SerialPort + " open");
                sendLog("Serial port " + SerialPort + " open");
            }
            else
            {
                sendError("Error opening serial port ", "");
                Console.WriteLine("Error opening serial port");
            }
            return true;
        }

        /// <summary>
        /// Does nothing when the port is already closed, so the timed close in GetResults does no
        /// harm after a reply has closed the port. Failures are reported, not thrown.
        /// </summary>
        private void close()
        {
            try
            {
                if (portSerial.IsOpen)
                {
                    sendLog("Trying to close serial port");
                    portSerial.Close();
                    Console.WriteLine("Serial port " + SerialPort + " closed");
                    sendLog("Serial port " + SerialPort + " closed");
                }
            }
            catch (Exception ex)
            {
                sendError("Error closing serial port " + ex.Message, ex.Message);
                Console.WriteLine("Error closing serial port");
            }
    }


    /// <summary>
    /// Runs on a SerialPort worker thread. Split yields one more part than there are carriage
    /// returns. For example, with 5 replies awaited, "a\rb\rc\rd\re\r" splits into 6 parts, and 6
    /// &gt; 5 completes the reply.
    /// </summary>
    void portSerial_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        RxString = portSerial.ReadExisting();
        RxTemp += RxString;
        // Each chunk logs the whole text gathered so far.
        sendLog(RxTemp);
        // Each reply ends with a carriage return; the port closes once all that were asked for are in
        if (RxString.Contains("\r") && RxTemp.Split('\r').Length > RepliesAwaited)
        {
            Console.WriteLine("Measurement data received from Tracker: " + RxTemp);
            lock (jsonAnswer)
            {
                jsonAnswer["results"] = RxTemp;
                this.WebSocket.EmitAsync("EhDownloadFluke", jsonAnswer);
            }
            // Clearing the buffer lets the next request start empty.
            RxTemp = "";
            close();
        }
    }

    /// <summary>
    /// On a write failure it emits appError with a results message and returns false, which makes
    /// callers stop sending. Only commands containing "R" are also written to the console.
    /// </summary>
    private bool SendMessage(string message, string instrName)
    {
        try
        {
            portSerial.Write(message);
            if (message.Contains("R"))
            {
                Console.WriteLine(instrName + " instruction sent to device, waiting for answer..");
                sendLog(instrName + " instruction sent to device, waiting for answer..");
            }
            else
            {
                sendLog(instrName + " instruction sent to device, waiting for answer..");
            }
        }
        catch
        {
            jsonAnswer["results"] = "Error while communicating with Fluke";
            this.WebSocket.EmitAsync("appError", jsonAnswer);
            return false;
        }
        return true;
    }

        private void Reset()
        {
            // The reset notice is emitted only after the command was written.
            if (!SendMessage("Z", "Reset")) return;
            jsonAnswer["results"] = "Device reset";
            this.WebSocket.EmitAsync("sendReset", jsonAnswer);
        }

        private void DownloadFluke()
        {
            if (!SendMessage("R169\r", "Read displayed measurem.")) return;
        }

        private void AirDensity()
        {
            if (!SendMessage("A", "AirDensity")) return;
        }

        private void TestDetector()
        {
            if (!SendMessage("T", "TestDetector")) return;
        }

        private void UnitsSelect()
        {
            if (!SendMessage("U", "UnitSelect")) return;
        }

        private void GainSelect()
        {
            if (!SendMessage("G", "GainSelect")) return;
        }

        private void MeasureSelect()
        {
            if (!SendMessage("M", "MeasureSelect")) return;
        }

        private void InstrumentInfo()
        {
            // Five queries, each ending in a carriage return, so the receive handler waits for
            // five replies. A failed write skips the queries that remain.
            RepliesAwaited = 5;
            if (!SendMessage("R1\r", "Firmw. Revision Date")) return;
            if (!SendMessage("R2\r", "Instr. model number")) return;
            if (!SendMessage("R3\r", "Instr. serial number")) return;
            if (!SendMessage("R4\r", "Fact. calibr. date")) return;
            if (!SendMessage("R201\r", "Detector serial number")) return;
        }

        private void ButtonUp()
        {
            if (!SendMessage("+", "Up")) return;
        }
        private void ButtonDown()
        {
            if (!SendMessage("Ä", "Down")) return;
        }

        private void ConstancyMeas()
        {
            if (!SendMessage("W167 1\r", "Get constancy measurem."))
                return;
        }

        private void PercentMeas()
        {
            SendMessage("W167 2\r", "Get percent of center measurem.");
        }

        public void GetResults(string type)
        {
            // If the port cannot be opened, nothing is sent and no timed close is scheduled.
            if (!connect()) return;

            switch (type) {
                // The download and Info commands leave the port open for their replies. All other
                // commands close it straight away, and an unknown type only closes it.
                case "DownloadFluke":
                    DownloadFluke();
                    break;
                case "Info":
                    InstrumentInfo();
                    break;
                case "Up":
                    ButtonUp();
                    close();
                    break;
                case "Down":
                    ButtonDown();
                    close();
                    break;
                case "Reset":
                    Reset();
                    close();
                    break;
                case "MeasureSelect":
                    MeasureSelect();
                    close();
                    break;
                case "GainSelect":
                    GainSelect();
                    close();
                    break;
                case "UnitsSelect":
                    UnitsSelect();
                    close();
                    break;
                case "TestDetector":
                    TestDetector();
                    close();
                    break;
                case "AirDensity":
                    AirDensity();
                    close();
                    break;
                case "Constancy":
                    ConstancyMeas();
                    close();
                    break;
                case "Percent":
                    PercentMeas();
                    close();
                    break;
                default:
                    close();
                    break;
            }
            // A reply that never comes (none ending with a carriage return) holds the port no longer than 5 s
            System.Threading.Tasks.Task.Delay(5000).ContinueWith(t => close());
        }

        /// <summary>
        /// The emit carries jsonAnswer, so it includes the socket id along with any keys left by
        /// earlier emits.
        /// </summary>
        public void CheckConnection()
        {
            if (connect())
            {
                this.WebSocket.EmitAsync("EhCheckFlukeConnection", jsonAnswer);
                close();
            }
        }

        private void sendError(string msg, string exception)
        {

            lock (jsonAnswer)
            {
                jsonAnswer["error"] = msg;
                this.WebSocket.EmitAsync("appError", jsonAnswer);
                WriteToLog(msg, exception);
            }
        }

        private void sendLog(string msg)
        {
            lock (jsonAnswer)
            {
                jsonAnswer["log"] = msg;
                this.WebSocket.EmitAsync("appLog", jsonAnswer);
                WriteToLog(msg, "");
            }
        }

        /// <summary>
        /// Appends one line of the form "[yyyy-MM-ddTHH:mm:ssZ] msg.exception". The line ends with
        /// a bare "." when there is no exception text. Failures are only written to the console.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string ActionTimeUTC = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(ActionTimeUTC + msg + "." + exception);
                File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());
                sb.Clear();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while appending to log file. " + ex.ToString());
            }
        }
    }
}
