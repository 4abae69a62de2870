using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;

namespace QuadeVan.HID
{
    /// <summary>
    /// Writes and reads the encoder's fixed-size reports over a device stream: HidSharp's stream
    /// for a real encoder, or any stream handed to it. Each report goes out with report id 0 in
    /// front, as HID streams expect.
    /// </summary>
    public class HIDConnection
    {
        private Stream mStream;

        /// <summary>
        /// Opens the USB HID device at path (a Path from enumerateFenmenexHIDDevices).
        /// </summary>
        public HIDConnection(string path)
        {
            HidDevice device = DeviceList.Local.GetHidDevices().FirstOrDefault(d => d.DevicePath == path);
            if (device == null)
                throw new DeviceAbsentEx("no HID device at " + path);
            mStream = device.Open();
        }

        public HIDConnection(Stream stream)
        {
            mStream = stream;
        }

        /// <summary>
        /// The HID devices whose product id is one of productIds; the vendor id is not checked.
        /// </summary>
        public static List<HIDDeviceInfo> enumerateFenmenexHIDDevices(int[] productIds)
        {
            return DeviceList.Local.GetHidDevices()
                .Where(d => productIds.Contains(d.ProductID))
                .Select(d => new HIDDeviceInfo(d.DevicePath))
                .ToList();
        }

        public void WriteReport(byte[] report)
        {
            byte[] buffer = new byte[report.Length + 1];
            Array.Copy(report, 0, buffer, 1, report.Length);
            try
            {
                mStream.Write(buffer, 0, buffer.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                throw new HIDIOException("Cannot write to the encoder", e);
            }
        }

        /// <summary>
        /// The next report (without its report id), or null when none came within timeoutMillis.
        /// </summary>
        public byte[] ReadReport(int timeoutMillis)
        {
            byte[] buffer = new byte[Encoder.cReportSize + 1];
            int count;
            try
            {
                if (mStream.CanTimeout)
                    mStream.ReadTimeout = timeoutMillis;
                count = mStream.Read(buffer, 0, buffer.Length);
            }
            catch (TimeoutException)
            {
                return null;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                throw new HIDIOException("Cannot read from the encoder", e);
            }
            if (count <= 0)
                throw new HIDIOException("The encoder stream has ended");

            byte[] report = new byte[Encoder.cReportSize];
            Array.Copy(buffer, 1, report, 0, Encoder.cReportSize);
            return report;
        }

        public void Close()
        {
            mStream.Dispose();
        }
    }
}
