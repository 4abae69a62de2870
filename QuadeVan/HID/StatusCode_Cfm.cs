namespace QuadeVan.HID
{
    /// <summary>
    /// Values of FlashCmdResponse.confirmStatus, the device's confirmation of a command.
    /// </summary>
    public static class StatusCode_Cfm
    {
        public const int Successful = 0;
    }
}
