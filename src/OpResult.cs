/*
 * Operation outcome codes; Success is zero and Undefined is minus one.
 */
using System;

namespace calravia.DrariVel
{
    [System.Runtime.InteropServices.Guid("347DD924-9B92-4126-BC41-D5EEA848030D")]
    public enum OpResult
    {
        Undefined = -1,
        Aborted = 2,
        Success = 0,
        Error = 1,
        Skipped = 3
    }

}
