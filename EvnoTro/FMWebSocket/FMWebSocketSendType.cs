/*
 * Send targets numbered 0 to 3 implicitly, with RoomMaster explicitly 4.
 */
namespace EvnoTro.FMWebSocket
{
    public enum FMWebSocketSendType
    {
        All,
        Server,
        Others,
        Target,
        RoomMaster = 4,
    }
}
