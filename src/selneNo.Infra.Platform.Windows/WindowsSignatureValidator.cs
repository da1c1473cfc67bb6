using System;
using System.Security.Cryptography.X509Certificates;
using selneNo.Infra.Platform;
using Vanara.PInvoke;
using static Vanara.PInvoke.WinTrust;
using Vanara.Extensions;
using Vanara.InteropServices;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace selneNo.Infra.Platform.Windows;
/// <summary>
/// Signature validator that checks the Authenticode signature of a file using WinVerifyTrust.
/// </summary>
[ExcludeFromCodeCoverage]
public class WindowsSignatureValidator : ISignatureValidator
{
    /// <summary>
    /// Checks the Authenticode signature without UI, with revocation checks on the whole chain, so
    /// a revoked certificate does not pass.
    /// </summary>
    public bool IsDigitallySigned(string filePath, out string errorMessage)
    {
        // Setup file information structure
        WINTRUST_FILE_INFO file = new()
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = new StrPtrUni(filePath),
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };

        // Setup generic win trust data
        var wtd = new WINTRUST_DATA
        {
            pPolicyCallbackData = IntPtr.Zero,
            pSIPCallbackData = IntPtr.Zero,
            dwUIChoice = WTD_UI.WTD_UI_NONE, // No UI
            fdwRevocationChecks = WTD_REVOKE.WTD_REVOKE_WHOLECHAIN, // Revocation check on the whole chain
            dwStateAction = WTD_STATEACTION.WTD_STATEACTION_VERIFY, // Perform check
            hWVTStateData = IntPtr.Zero,
            dwUIContext = 0,
            pFile = file  // Set file
        };

        // Marshal data to block of unmanaged memory
        IntPtr pWtd = wtd.MarshalToPtr(Marshal.AllocHGlobal, out _);

        // Perform the check
        var lError = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pWtd);

        // Keep the state handle returned by the check so it can be released
        wtd.hWVTStateData = Marshal.PtrToStructure<WINTRUST_DATA>(pWtd).hWVTStateData;
        // The state handle must be copied back before the block is freed; without it the later
        // close call could not release what the verify call allocated.
        Marshal.FreeHGlobal(pWtd);

        // Determine error
        bool signatureOk = false;

        // Only this branch sets the result to true; every other outcome returns false with a
        // reason in the error message.
        if (lError == Win32Error.ERROR_SUCCESS)
        {
            errorMessage = "The file is signed and the signature was verified.\n";

            signatureOk = true;
        }
        else if (lError.ToHRESULT() == HRESULT.TRUST_E_BAD_DIGEST)
        {
            errorMessage = "The signature is present, but invalid.";
        }
        else if (lError.ToHRESULT() == HRESULT.TRUST_E_NOSIGNATURE)
        {
            var hr = Marshal.GetLastPInvokeError();
            // Only reports "not signed" when the last error names a missing signature, an unknown
            // subject form or an unknown provider; any other value gets the generic message.
            if (hr == HRESULT.TRUST_E_NOSIGNATURE || hr == HRESULT.TRUST_E_SUBJECT_FORM_UNKNOWN || hr == HRESULT.TRUST_E_PROVIDER_UNKNOWN)
            {
                errorMessage = "The file is not signed.";
            }
            else
            {
                errorMessage = "TRUST_E_NOSIGNATURE - An unknown error occurred trying to verify the signature of the file.";
            }
        }
        else if (lError.ToHRESULT() == HRESULT.TRUST_E_EXPLICIT_DISTRUST)
        {
            errorMessage = "The signature is present, but specifically disallowed.";
        }
        else if (lError.ToHRESULT() == HRESULT.TRUST_E_SUBJECT_NOT_TRUSTED)
        {
            errorMessage = "The signature is present, but not trusted.";
        }
        else if (lError.ToHRESULT() == HRESULT.CRYPT_E_SECURITY_SETTINGS)
        {
            errorMessage = "CRYPT_E_SECURITY_SETTINGS - The hash representing the subject or the publisher wasn't explicitly trusted by the admin and admin policy has disabled user trust. No signature, publisher or timestamp errors.";
        }
        else
        {
            // Unmatched codes fall back to the raw error text, so callers always receive a
            // non-null message.
            errorMessage = $"Error is: {lError}";
        }

        // Release WinVerifyTrust resources
        wtd.dwStateAction = WTD_STATEACTION.WTD_STATEACTION_CLOSE;
        // A second call with the close action releases the state data opened by the verify call;
        // the same action and file must be passed as for the verify.
        pWtd = wtd.MarshalToPtr(Marshal.AllocHGlobal, out _);
        WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pWtd);
        Marshal.FreeHGlobal(pWtd);
        file.pcwszFilePath.Free();

        return signatureOk;
    }
}
