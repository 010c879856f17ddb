namespace FMUDataModel
{
    public static class EnumCollection
    {
        public enum BarcodeOperation
        {
            INSTALL,
            DELETE,
            TEST_PRINT
        }
    }

    /// <summary>
    /// How a printer is reached; network printers take jobs over port 9100 or LPR.
    /// </summary>
    public enum ConnectivityType
    {
        CONNECTIVITY_NETWORK = 2
    }
}
