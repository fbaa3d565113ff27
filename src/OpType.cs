/*
 * Kinds of progress report, numbered zero to four, passed to ReportProgress callbacks.
 */
using System;

namespace calravia.DrariVel
{
    [System.Runtime.InteropServices.Guid("80440FD2-13A4-4155-B531-0B00671BCDCB")]
    public enum OpType
    {
        ReportStatus = 0,
        ReportPercentage = 1,
        ReportStatusAndPercentage = 2,
        StartWait = 3,
        UserInteraction = 4
    }
}
