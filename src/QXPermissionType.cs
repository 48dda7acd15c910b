/*
 * Declares a bit-flag permission set that combines with bitwise OR, plus a plain enum of
 * permission-flag types.
 */
using System;

namespace CYTEVIO
{
    [Flags]
    public enum QXPermissionFlag
    {
        None = 0,
        Read = 0b_0000_0001,
        Create = 0b_0000_0010,
        Update = 0b_0000_0100,
        Delete = 0b_0000_1000,
        Cancel = 0b_0001_0000,
        Print = 0b_0010_0000,
        Export = 0b_0100_0000,
        Import = 0b_1000_0000,
        /// <summary>
        /// Enable is bit 8 (256), so a full set needs more than one byte, e.g. Read|Update|Enable =
        /// 1+4+256 = 261.
        /// </summary>
        Enable = 0b_0001_0000_0000
    }

    public enum QXPermissionFlagType
    {
        None = 0,
        Basic = 1,
        Individual = 2,
        Group = 3
    }
}
