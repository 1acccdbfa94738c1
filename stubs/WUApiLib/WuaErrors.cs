// Stand-in for Windows' Update Agent API (WUApiLib): the errors the agent reports, as
// COMExceptions carrying its HRESULTs in the text Windows gives them.
using System.Runtime.InteropServices;

namespace WUApiLib
{
    /// <summary>
    /// The agent's HRESULTs and the exceptions that carry them.
    /// </summary>
    internal static class WuaErrors
    {
        /// <summary>WU_E_INVALID_CRITERIA: the search criteria cannot be read.</summary>
        internal const int InvalidCriteria = unchecked((int)0x80240032);

        /// <summary>WU_E_NO_UPDATE: a downloader or installer was given no update.</summary>
        internal const int NoUpdate = unchecked((int)0x80240024);

        /// <summary>WU_E_EULAS_DECLINED: the licence terms of the update were not accepted.</summary>
        internal const int EulasDeclined = unchecked((int)0x80240023);

        /// <summary>ERROR_FILE_NOT_FOUND as an HRESULT.</summary>
        internal const int FileNotFound = unchecked((int)0x80070002);

        /// <summary>E_INVALIDARG.</summary>
        internal const int InvalidArgument = unchecked((int)0x80070057);

        /// <summary>WU_E_ALL_UPDATES_FAILED: no update of the operation succeeded.</summary>
        internal const int AllUpdatesFailed = unchecked((int)0x80240022);

        internal static COMException Create(int hresult)
        {
            return new COMException($"Exception from HRESULT: 0x{hresult:X8}", hresult);
        }
    }
}
