/*
 * Response classes for X2 meter data: JsonResponse gathers an error code, identity, session,
 * measurements, sensors, firmware and a metadata list, and each MetaValue holds serial number,
 * firmware, app and calibration strings.
 */
using System.Collections.Generic;
using X2Sdk;
using X2Sdk.Connections;
using X2Sdk.Devices;
using X2Sdk.Models;
using X2Sdk.Interfaces;
using X2Sdk.Enums;
using Newtonsoft;
using Newtonsoft.Json;
using System.Windows.Threading;
using System.Windows.Forms;


namespace AllaLix.X2
{
    public class JsonResponse
    {
        public string errorCode { get; set; }

        public Identity identity { get; set; }

        public MeasurementSession measurementSession { get; set; }

        public List<Measurement> measurements { get; set; }

        public List<Sensor> sensors { get; set; }

        public Firmware firmware { get; set; }

        public List<MetaValue> metadata { get; set; }

    }

    public class MetaValue
    {
        public string serialNumber { get; set; }

        public string firmware { get; set; }

        public string app { get; set; }

        public string calibration { get; set; }
    }
}
