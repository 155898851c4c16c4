namespace BribeDor
{
    /// <summary>
    /// The status WSServer hands to PenCtrl._ConnectionStateChanged.
    /// </summary>
    public enum AF_ConnectionState
    {
        Connected = 1,
        Disconnected = 2,
    }
}
