/*
 * Network control signals; handshake is 93, so close and serverDown implicitly follow as 94 and
 * 95.
 */
using System.Net.Sockets;

namespace EvnoTro.FMNetwork
{
    public enum FMNetworkSignal
    {
        none = 0,

        handshake = 93,
        close,
        serverDown,
    }
}
