/*
 * Zip processing modes, marked Serializable, numbered 0 (None) to 2.
 */
using System;

namespace EvnoTro.FMZip
{
    [Serializable]
    public enum FMZipProcessMode
    {
        None = 0,
        LowLatency = 1,
        HighPerformance = 2,
    }
}
