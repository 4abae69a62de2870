/*
 * Builds an Encoder on the first HID device found by enumerating with 324, or returns null when
 * none is found or opening it throws.
 */
using System;
using System.Collections.Generic;
using QuadeVan.Common;
using QuadeVan.HID;
using QuadeVan.Helpers;
using QuadeVan.Models;

namespace QuadeVan.Context
{
    public class HIDContext
    {
        /// <summary>
        /// The private constructor stops instances, so callers use only the static methods.
        /// </summary>
        private HIDContext() { }

        public static Encoder SetupEncoder(ICancellable cancellable)
        {
            HIDConnection hidConnection = GetHIDConnection();

            if (hidConnection != null)
            {
                return new Encoder(hidConnection, cancellable);
            }

            // Callers must check for null before using the encoder.
            return null;
        }

        private static HIDConnection GetHIDConnection()
        {
            List<HIDDeviceInfo> lst = HIDConnection.enumerateFenmenexHIDDevices(new int[] {324}); // We may have multiple encoders or multiple HID device oem section
            HIDConnection hidConnection = null;
            try
            {
                if (lst.Count > 0)
                {
                    // Only the first listed device is opened, and any others are ignored.
                    hidConnection = new HIDConnection(lst[0].Path);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so null is returned.
                SupportLog.log(ex.StackTrace, true);
            }

            return hidConnection;

        }

    }
}
