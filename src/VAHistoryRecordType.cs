/*
 * Combinable bit flags naming kinds of VA history record.
 */
using System;

namespace VMSManagedDatabases
{
    [Flags]
    public enum VAHistoryRecordType
    {
        Empty = 0,
        LPR = 1,
        FR = 2,
        Clip = 4,
        Object = 8,
        /// <summary>
        /// Any is 12 (Clip 4 | Object 8), so it excludes LPR and FR.
        /// </summary>
        Any = Clip | Object
    }
}
