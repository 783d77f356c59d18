namespace CommunicationLib
{
    /// <summary>
    /// The values that a file link keeps in ITCPClientModel.Memory: nothing yet, a transfer
    /// registered, the body moving, and the transfer ended.
    /// </summary>
    public static class TransferMemory
    {
        public const int Empty = 0;
        public const int Registered = 1;
        public const int Transfering = 100;
        public const int Full = 200;
    }
}
