/*
 * Holds two shared static tables mapping string keys to integer codes.
 */
using System.Collections.Generic;

internal class BTProtocol
{
    internal static Dictionary<string, int> statusCodeMap;

    internal static Dictionary<string, int> errCodeMap;
}
