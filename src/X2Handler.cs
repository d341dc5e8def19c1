/*
 * Connects to an X2 meter over USB and relays its data to the socket client. The answer
 * dictionary, socket, socket id and current BaseUnit are static, because the SDK event handlers
 * are static and every instance shares them. The first constructor subscribes to USB and base-unit
 * events, then pumps Windows messages forever so that events keep arriving; each finished
 * measurement session goes to X2Data.DownloadSingleX2. The second constructor instead opens the
 * first connection once and calls X2Data.DownloadX2 for a given date. Connection events rebuild or
 * drop BaseUnitObject as the meter is plugged in or removed.
 */
using System;
using System.Collections.Generic;
using X2Sdk;
using X2Sdk.Connections;
using X2Sdk.Devices;
using X2Sdk.Enums;
using X2Sdk.Interfaces;
using X2Sdk.Models;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Forms;
using SocketIOClient;
using System.Threading;

namespace AllaLix
{
    class X2Handler
    {
        
        /// <summary>
        /// Shared by every instance and sent with each error emit; keys are set through the indexer
        /// rather than added, so repeated construction does not fail on an existing key.
        /// </summary>
        private static Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private X2Sdk.Connections.UsbConnectionManager usbConnManager = X2Sdk.Connections.UsbConnectionManager.Instance;
        public static BaseUnit BaseUnitObject;
        private static SocketIOClient.SocketIO WebSocket = null;
        public static string SocketId = "";
        public static bool isRunning = false;

        public X2Handler(SocketIOClient.SocketIO socket,string socketId)
        {
            WebSocket = socket;
            SocketId = socketId;
            jsonAnswer["socket"] = socketId;

            // Check X2 connection //
            usbConnManager.ConnectionAvailable -= UsbConnectionManager_ConnectionAvailable;
            // Removing before adding leaves exactly one subscription even when the constructor
            // runs again, since the handlers are static methods and compare equal.
            usbConnManager.ConnectionAvailable += UsbConnectionManager_ConnectionAvailable;
            usbConnManager.ConnectionUnavailable -= UsbConnectionManager_ConnectionUnavailable;
            usbConnManager.ConnectionUnavailable += UsbConnectionManager_ConnectionUnavailable;

            // Only the first available connection is used; when there is none, an appError is
            // emitted instead.
            if (usbConnManager.AvailableConnections.Count > 0)
            {
                if (!usbConnManager.AvailableConnections[0].IsOpen)
                {
                    try
                    {
                        // The connection is opened on the current thread's dispatcher; if that
                        // fails, the client is told to reconnect and no base unit is created.
                        usbConnManager.AvailableConnections[0].Open(Dispatcher.CurrentDispatcher);
                    }
                    catch (Exception)
                    {
                        jsonAnswer["socket"] = socketId;
                        jsonAnswer["error"] = "Please reconnect the X2 again";
                        socket.EmitAsync("appError", jsonAnswer);
                        return;
                    }
                }

                // The new base unit replaces any earlier one in the shared field.
                BaseUnitObject = new BaseUnit(usbConnManager.AvailableConnections[0]);
                // measurementReceived action registration
                BaseUnitObject.MeasurementReceived += BaseUnit_MeasurementReceived;

                // Attach BaseUnit event handlers.
                BaseUnitObject.SensorConnected += BaseUnit_SensorConnected;
                BaseUnitObject.SensorDisconnected += BaseUnit_SensorDisconnected;
                Console.WriteLine("USB connection open with Raysafe X2 Meter");

                // Once a connection exists, this constructor never returns, so it occupies the
                // calling thread from here on.
                while (true)
                {
                    // Keep pumping messages so that the X2 SDK events are delivered.
                    // Never use while(true) without any delay, this would force the
                    // loop to use 100% of the cpu power.
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(100);
                }
            }
            else
            {
                jsonAnswer["socket"] = socketId;
                jsonAnswer["error"] = "No connection to X2";
                socket.EmitAsync("appError", jsonAnswer);
            }
        }

        private static void BaseUnit_MeasurementReceived(Measurement measurement)
        {
            // Only the session-finished notification triggers a download; other measurement types
            // are ignored.
            if (measurement.Type == MeasurementType.SessionFinished)
            {
                Console.WriteLine("Received measurement {0} from {1}.", measurement.Id, measurement.SensorName);
                // Built from the static socket and id, so it follows the latest SetSocketId value.
                X2Data dX2 = new X2Data(WebSocket,SocketId);

                dX2.DownloadSingleX2(measurement, BaseUnitObject);
            }

        }

        /// <summary>
        /// Performs a one-off download for the given date; it subscribes only to
        /// ConnectionAvailable and attaches no measurement or sensor handlers to the base unit it
        /// creates.
        /// </summary>
        public X2Handler(SocketIOClient.SocketIO socket, string socketId, string date)
        {
            usbConnManager.ConnectionAvailable -= UsbConnectionManager_ConnectionAvailable;
            usbConnManager.ConnectionAvailable += UsbConnectionManager_ConnectionAvailable;
           
            if (usbConnManager.AvailableConnections.Count > 0)
            {
                if (!usbConnManager.AvailableConnections[0].IsOpen)
                {
                    // Open runs here without the try used by the first constructor, so a failure
                    // propagates to the caller.
                    usbConnManager.AvailableConnections[0].Open(Dispatcher.CurrentDispatcher);
                    BaseUnitObject = new BaseUnit(usbConnManager.AvailableConnections[0]);
                    Console.WriteLine("USB connection open with Raysafe X2 Meter");
                    X2Data dX2 = new X2Data(socket, socketId);
                    dX2.DownloadX2(date, BaseUnitObject);

                }else
                {
                    // Both branches build a base unit and download; they differ only in whether
                    // the connection must be opened first.
                    BaseUnitObject = new BaseUnit(usbConnManager.AvailableConnections[0]);
                    Console.WriteLine("USB connection open with Raysafe X2 Meter");
                    X2Data dX2 = new X2Data(socket, socketId);
                    dX2.DownloadX2(date, BaseUnitObject);
                }
            }
            else
            {
                Console.WriteLine("No connection to X2 (only relevant if you are attempting to connect to a RaySafe X2 Meter)");
                jsonAnswer["socket"] = socketId;
                jsonAnswer["error"] = "No connection to X2";
                socket.EmitAsync("appError", jsonAnswer);
            }
        }

        public BaseUnit GetBaseUnit()
        {
            return BaseUnitObject;
        }
        /// <summary>
        /// Only prints how many USB connections are available.
        /// </summary>
        public void Run() {
            Console.WriteLine(usbConnManager.AvailableConnections.Count);

        }

        public void SetSocketId(string newSocketId)
        {
            SocketId = newSocketId;
            // Updates both the static id and the payload key, so later emits and downloads use the
            // new socket.
            jsonAnswer["socket"] = newSocketId;
        }
        private static void BaseUnit_SensorConnected(Sensor sensor)
        {
            Console.WriteLine("{0} connected.", sensor.Name);
            // Paired with the removal in BaseUnit_SensorDisconnected, so each connect and
            // disconnect cycle leaves at most one subscription.
            sensor.PropertyChanged += Sensor_PropertyChanged;
        }

        private static void BaseUnit_SensorDisconnected(Sensor sensor)
        {
            Console.WriteLine("{0} disconnected.", sensor.Name);
            sensor.PropertyChanged -= Sensor_PropertyChanged;
        }

        private static void Sensor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Console.WriteLine("Sensor property changed");

            // Only Settings and Status changes are logged by name; any other property produces
            // just the generic line above.
            Sensor sensor = sender as Sensor;
            switch (e.PropertyName)
            {
                case "Settings":
                    Console.WriteLine("Settings changed for {0}.", sensor.Name);
                    break;
                case "Status":
                    Console.WriteLine("{0} is now {1}.", sensor.Name, sensor.Status);
                    break;
                default:
                    break;
            }
        }

        private static void UsbConnectionManager_ConnectionAvailable(UsbSdkConnection usbConnection)
        {
            Console.WriteLine("usbConnection fire");
            // An open connection is used as it is, while a closed one is first opened on the
            // current thread's dispatcher; both paths then build a base unit and attach the same
            // three handlers.
            if (usbConnection.IsOpen)
            {
                // Use the connection = X2 base unit:
                BaseUnitObject = new BaseUnit(usbConnection);

                // measurementReceived action registration
                BaseUnitObject.MeasurementReceived += BaseUnit_MeasurementReceived;

                // Attach BaseUnit event handlers.
                BaseUnitObject.SensorConnected += BaseUnit_SensorConnected;
                BaseUnitObject.SensorDisconnected += BaseUnit_SensorDisconnected;
            }
            else
            {
                // The connection was not open, so it is opened explicitly.
                usbConnection.Open(Dispatcher.CurrentDispatcher);
                // Use the connection = X2 base unit:
                BaseUnitObject = new BaseUnit(usbConnection);

                // measurementReceived action registration
                BaseUnitObject.MeasurementReceived += BaseUnit_MeasurementReceived;

                // Attach BaseUnit event handlers.
                BaseUnitObject.SensorConnected += BaseUnit_SensorConnected;
                BaseUnitObject.SensorDisconnected += BaseUnit_SensorDisconnected;
            }
        }

        private static void UsbConnectionManager_ConnectionUnavailable(UsbSdkConnection usbConnection)
        {
            Console.WriteLine("usbconnection disconnect");

            // Closing releases the unplugged connection, and BaseUnitObject then stays null until
            // another connection becomes available.
            usbConnection.Close();

            // The BaseUnit of the unplugged connection is no longer valid.
            BaseUnitObject = null;
        }
    }
}
