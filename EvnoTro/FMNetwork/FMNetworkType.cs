/*
 * Enumerations for packet payload kinds, transform sync flags, network roles, protocols and UDP
 * and TCP modes.
 */
using System.Net.Sockets;

namespace EvnoTro.FMNetwork
{
    /// <summary>
    /// Values leave a gap between 2 and 11, so payload kinds are not contiguous.
    /// </summary>
    public enum FMPacketDataType
    {
        rawByte = 0,
        stringData = 1,

        networkTransform = 2,

        networkFunction = 11,
    }

    /// <summary>
    /// Which parts of a transform a sync record carries; the flags combine.
    /// </summary>
    [System.Flags]
    public enum FMNetworkTransformSyncType
    {
        /// <summary>
        /// Powers of two let members combine with bitwise OR, e.g. Position | Rotation is 3.
        /// </summary>
        Position = 1,
        Rotation = 2,
        LocalScale = 4,
    }

    public enum FMDataStreamType
    {
        Receiver,
        Sender
    }

    public enum FMNetworkType
    {
        /// <summary>
        /// Client and DataStream implicitly take 1 and 2.
        /// </summary>
        Server = 0,
        Client,
        DataStream,
    }

    public enum FMProtocol
    {
        UDP,
        TCP,
    }

    public enum FMUDPListenerType
    {
        Synchronous,
        Asynchronous
    }

    public enum FMUDPTransferType
    {
        Unicast,
        MultipleUnicast,
        Multicast,
        Broadcast
    }

    public enum FMTCPSocketType
    {
        TCPServer,
        TCPClient
    }
}
