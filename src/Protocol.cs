/*
 * Transport selector; Undefined is minus one, the others count from zero.
 */
using System;

namespace calravia.DrariVel
{
    [System.Runtime.InteropServices.Guid("9141DDC7-DB9D-462d-BC5B-00F07540790C")]
    public enum Protocol
    {
        Undefined = -1,
        Serial = 0,
        Ethernet = 1,
        USB = 2
    }
}
