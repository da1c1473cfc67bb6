// Stand-in for Vanara.PInvoke.WinTrust, which no registry serves: WinVerifyTrust from wintrust.dll
// and the structures it takes, laid out as Windows documents them. Off Windows the call throws
// DllNotFoundException, so no file passes the check there.
using System.Runtime.InteropServices;
using Vanara.InteropServices;

namespace Vanara.PInvoke;

public static class WinTrust
{
    public static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    public static extern Win32Error WinVerifyTrust(IntPtr hwnd, in Guid pgActionID, IntPtr pWVTData);

    public enum WTD_UI : uint
    {
        WTD_UI_NONE = 2,
    }

    public enum WTD_REVOKE : uint
    {
        WTD_REVOKE_NONE = 0,
        WTD_REVOKE_WHOLECHAIN = 1,
    }

    public enum WTD_STATEACTION : uint
    {
        WTD_STATEACTION_VERIFY = 1,
        WTD_STATEACTION_CLOSE = 2,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public StrPtrUni pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Sets its own size, and assigning pFile points the union at an unmanaged copy of the file
    /// information and chooses the file member.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WINTRUST_DATA
    {
        private const uint WTD_CHOICE_FILE = 1;

        private uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPCallbackData;
        public WTD_UI dwUIChoice;
        public WTD_REVOKE fdwRevocationChecks;
        private uint dwUnionChoice;
        private IntPtr pUnion;
        public WTD_STATEACTION dwStateAction;
        public IntPtr hWVTStateData;
        private IntPtr pwszURLReference;
        private uint dwProvFlags;
        public uint dwUIContext;
        private IntPtr pSignatureSettings;

        public WINTRUST_DATA()
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>();
        }

        public WINTRUST_FILE_INFO pFile
        {
            set
            {
                pUnion = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
                Marshal.StructureToPtr(value, pUnion, false);
                dwUnionChoice = WTD_CHOICE_FILE;
            }
        }
    }
}
