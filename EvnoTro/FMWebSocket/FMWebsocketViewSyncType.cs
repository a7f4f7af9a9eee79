namespace EvnoTro.FMWebSocket
{
    /// <summary>
    /// Which parts of a view's transform a sync record carries; the flags combine.
    /// </summary>
    [System.Flags]
    public enum FMWebsocketViewSyncType
    {
        Position = 1,
        Rotation = 2,
        LocalScale = 4,
    }
}
