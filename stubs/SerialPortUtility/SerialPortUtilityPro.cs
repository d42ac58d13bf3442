// Replacement of the paid serial-port asset: only the members the script calls, over the stand-in
// devices that the host plugs in (SerialPortUtilityPro.Plugged). The port buffers what the open
// device sends and, in its Update, raises ReadCompleteEvent once per complete line.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SerialPortUtility
{
    //-------------------------------------------------
    public class SerialPortUtilityPro : MonoBehaviour
    {
        public enum OpenSystem
        {
            USB
        };

        //-----------------------------------
        public class DeviceInfo
        {
            public string Vendor;
            public string Product;
            public string SerialNumber;
            public string PortName;
        };

        // The devices plugged in now, in the order they were plugged in.
        public static List<StandInDevice> Plugged = new List<StandInDevice>();

        public OpenSystem OpenMethod = OpenSystem.USB;
        public int SerialPortHandle = -1;
        public bool Flag_DeviceDisconnected = false;
        public event Action<object> ReadCompleteEvent;

        StandInDevice OpenedDevice;
        string ReceivedText = "";

        //-------------------------------------
        public static DeviceInfo[] GetConnectedDeviceList(OpenSystem method)
            {
            return Plugged.ConvertAll(device => device.Info).ToArray();
            }

        //-------------------------------------
        public bool OpenDevice(string vendor, string product, string serialNumber)
            {
            StandInDevice device = Plugged.Find(d => d.Info.Vendor == vendor && d.Info.Product == product && d.Info.SerialNumber == serialNumber);
            if(device == null)
                {
                return false;
                }
            OpenedDevice = device;
            SerialPortHandle = Plugged.IndexOf(device) + 1;
            Flag_DeviceDisconnected = false;
            ReceivedText = "";
            return true;
            }

        //-------------------------------------
        public void Write(string data)
            {
            if(OpenedDevice != null && Plugged.Contains(OpenedDevice))
                {
                ReceivedText += OpenedDevice.Receive(data);
                }
            }

        public void WriteCRLF(string data)
            {
            Write(data + "\r\n");
            }

        public void WriteJSON(object data)
            {
            Write(JsonUtility.ToJson(data));
            }

        //-------------------------------------
        public void Close()
            {
            OpenedDevice = null;
            SerialPortHandle = -1;
            ReceivedText = "";
            }

        //-------------------------------------
        void Update()
            {
            if(OpenedDevice != null && Plugged.Contains(OpenedDevice) == false)
                {
                OpenedDevice = null;
                ReceivedText = "";
                Flag_DeviceDisconnected = true;
                }

            int lineEnd = ReceivedText.LastIndexOf('\n');
            if(lineEnd < 0)
                {
                return;
                }
            string[] lines = ReceivedText.Substring(0, lineEnd).Split('\n');
            ReceivedText = ReceivedText.Substring(lineEnd + 1);
            foreach(string line in lines)
                {
                ReadCompleteEvent?.Invoke(line.TrimEnd('\r'));
                }
            }
    }
}
