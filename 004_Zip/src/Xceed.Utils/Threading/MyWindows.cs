/*
 * HRESULT-style status codes returned by the stream and memory helpers, with zero for success and
 * the high bit set for failures.
 */
using System;

namespace Xceed.Utils.Threading
{
  internal class MyWindows
  {
    public const UInt32 S_OK = 0;
    public const UInt32 S_FALSE = 1;
    public const UInt32 E_NOTIMPL = 0x80004001;
    public const UInt32 E_NOINTERFACE = 0x80004002;
    public const UInt32 E_ABORT = 0x80004004;
    public const UInt32 E_FAIL = 0x80004005;
    public const UInt32 STG_E_INVALIDFUNCTION = 0x80030001;
    public const UInt32 E_OUTOFMEMORY = 0x8007000E;
    public const UInt32 E_INVALIDARG = 0x80070057;

    /// <summary>
    /// Built as a failure HRESULT from the failure bit, facility 7 (Win32) and code 131.
    /// </summary>
    public const UInt32 HRESULT_WIN32_ERROR_NEGATIVE_SEEK = (0x80000000 | (0x007 << 16) | (unchecked(131)));
  };
}
