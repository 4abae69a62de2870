/*
 * Plain mutable holder for one device command reply: command, status, address, confirmation code
 * and a payload that starts out null.
 */
using System;

namespace QuadeVan.HID
{
    public class FlashCmdResponse
    {
        public int cmd = 0;
        public int status = 0;
        public int addr = 0;
        public int confirmStatus = 0;
        public Byte[] payload = null;

        public FlashCmdResponse()
        {
        }
    }
}
