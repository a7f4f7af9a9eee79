/*
 * Acknowledgement signal codes; after none = 0, ackRespone and ackReceived implicitly take 1 and
 * 2.
 */
using System.Net.Sockets;

namespace EvnoTro.FMNetwork
{
    public enum FMAckSignal
    {
        none = 0,

        ackRespone,
        ackReceived,
    }
}
