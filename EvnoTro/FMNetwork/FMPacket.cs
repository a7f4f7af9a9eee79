/*
 * A packet record: payload bytes, routing by FMSendType with target or skipped IP, reliability
 * flag and ushort sync ID.
 */
namespace EvnoTro.FMNetwork
{
    public struct FMPacket
    {
        public byte[] SendByte;
        public string SkipIP;
        public FMSendType SendType;
        public string TargetIP;
        public bool Reliable;

        public ushort syncID;
    }

    public enum FMSendType
    {
        All,
        Server,
        Others,
        TargetIP
    }
}
