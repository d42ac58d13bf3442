// Stand-in for the stimulator (and for a device of another kind) at the other end of the USB
// serial link. It takes each JSON object it is sent and answers one line, computed from its own
// state: the settings and values it was sent, its treatment records and its clock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using UnityEngine;

namespace SerialPortUtility
{
    //-------------------------------------------------
    public class StandInDevice
    {
        //-----------------------------------
        public class TreatmentRecord
        {
            public DateTime Start;
            public DateTime? End;
            public int iPatientID;
            public List<DateTime> Pauses = new List<DateTime>();
        };

        const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        public string Name;
        public SerialPortUtilityPro.DeviceInfo Info;
        public int iFirmwareVersion = 107;
        public int iDeviceSerialNum;
        public int iPatientID;
        public float fReadBatteryStatus = 87.5f;
        public float fTargetCurrent;
        public float fMainPulseFrequency;
        public float fMainPulseWidth;
        public float fDuration;
        // The device's clock runs with the game time.
        public DateTime ClockAtGameStart = DateTime.Now;
        public List<TreatmentRecord> Records = new List<TreatmentRecord>();
        // Every JSON object received, as sent.
        public List<string> Received = new List<string>();

        int RecordsSent = 0;
        string Input = "";

        //-------------------------------------
        public StandInDevice(string name, int serialNumber, string portName)
            {
            Name = name;
            iDeviceSerialNum = serialNumber;
            Info = new SerialPortUtilityPro.DeviceInfo { Vendor = "0403", Product = name, SerialNumber = "SN" + serialNumber, PortName = portName };
            }

        //-------------------------------------
        // Takes what the port writes, with or without line ends, and returns the answer lines to
        // each complete JSON object in it.
        public string Receive(string data)
            {
            string answers = "";
            int depth = 0;
            bool quoted = false;
            Input += data;
            for(int i = 0; i < Input.Length; i++)
                {
                char c = Input[i];
                if(c == '"')
                    {
                    quoted = !quoted;
                    }
                else if(quoted == false && c == '{')
                    {
                    depth++;
                    }
                else if(quoted == false && c == '}' && --depth == 0)
                    {
                    string request = Input.Substring(0, i + 1).Trim();
                    Input = Input.Substring(i + 1);
                    i = -1;
                    Received.Add(request);
                    answers += Answer(JsonDocument.Parse(request).RootElement) + "\r\n";
                    }
                }
            return answers;
            }

        //-------------------------------------
        string Answer(JsonElement request)
            {
            int payloadType = request.GetProperty("PayloadType").GetInt32();
            DateTime now = ClockAtGameStart.AddSeconds(Time.time);
            TreatmentRecord running = Records.FindLast(r => r.End == null);

            switch(payloadType)
                {
                case 20:
                    return "{\"PayloadType\":20,\"Name\":\"" + Name + "\"}";
                case 0:
                    fMainPulseFrequency = request.GetProperty("fMainPulseFrequency").GetSingle();
                    fMainPulseWidth = request.GetProperty("fMainPulseWidth").GetSingle();
                    fDuration = request.GetProperty("fDuration").GetSingle();
                    fTargetCurrent = request.GetProperty("fTargetCurrent").GetSingle();
                    // The sensed current is the target current, into a 500 ohm load.
                    return "{\"PayloadType\":0," + Value("iFirmwareVersion", iFirmwareVersion) + Value("iDeviceSerialNum", iDeviceSerialNum)
                        + Value("fReadBatteryStatus", fReadBatteryStatus) + Value("fVoltageSensed", fTargetCurrent * 0.5f)
                        + Value("fCurrentSensed", fTargetCurrent) + "\"iNumTreatmentRecords\":\t" + Records.Count + "}";
                case 5:
                    iPatientID = request.GetProperty("iPatientID").GetInt32();
                    break;
                case 6:
                    iDeviceSerialNum = request.GetProperty("iDeviceSerialNum").GetInt32();
                    break;
                case 12:
                    fTargetCurrent = request.GetProperty("fTargetCurrent").GetSingle();
                    break;
                case 21:
                    Records.Add(new TreatmentRecord { Start = now, iPatientID = iPatientID });
                    break;
                case 24:
                    running?.Pauses.Add(now);
                    break;
                case 23:
                    if(running != null)
                        {
                        running.End = now;
                        }
                    break;
                case 22:
                    RecordsSent = 0;
                    return "{\"PayloadType\":22,\"DateTimes\":[" + string.Join(",", Records.ConvertAll(r => "\"" + r.Start.ToString(DateFormat, CultureInfo.InvariantCulture) + "\"")) + "]}";
                case 26:
                    if(RecordsSent >= Records.Count)
                        {
                        return "{\"PayloadType\":26,\"Status\":\"DONE\"}";
                        }
                    TreatmentRecord record = Records[RecordsSent++];
                    return "{\"PayloadType\":26,\"DateTime\":\"" + record.Start.ToString(DateFormat, CultureInfo.InvariantCulture) + "\"," + Value("iPatientID", record.iPatientID)
                        + Value("fTreatmentDuration", (float)((record.End ?? now) - record.Start).TotalSeconds) + "\"NumPauses\":\t" + record.Pauses.Count + "}";
                case 3:
                    return "{\"PayloadType\":3,\"DateTime\":\"" + now.ToString(DateFormat, CultureInfo.InvariantCulture) + "\"}";
                case 4:
                    ClockAtGameStart = DateTime.ParseExact(request.GetProperty("DateTime").GetString(), DateFormat, CultureInfo.InvariantCulture).AddSeconds(-Time.time);
                    break;
                case 16:
                    return "{\"PayloadType\":16," + Value("iFirmwareVersion", iFirmwareVersion) + "\"Status\":\"OK\"}";
                default:
                    return "{\"PayloadType\":100}";
                }
            return "{\"PayloadType\":" + payloadType + ",\"Status\":\"OK\"}";
            }

        //-------------------------------------
        // A key in the form the app reads: the key, a colon, a tab, the value and a comma.
        static string Value(string key, object value)
            {
            return "\"" + key + "\":\t" + Convert.ToString(value, CultureInfo.InvariantCulture) + ",";
            }
    }
}
