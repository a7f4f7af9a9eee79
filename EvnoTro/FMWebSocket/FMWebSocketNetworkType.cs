/*
 * Selects Room (0) or WebSocket (1) networking for the WebSocket code.
 */
namespace EvnoTro.FMWebSocket
{
    public enum FMWebSocketNetworkType
    {
        Room = 0,
        WebSocket,
    }
}
