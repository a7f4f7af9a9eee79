/*
 * WebSocket connection states, numbered 0 to 2 in declared order.
 */
namespace EvnoTro.FMWebSocket
{
    public enum FMWebSocketConnectionStatus
    {
        Disconnected,
        WebSocketReady,
        FMWebSocketConnected
    }
}
