/*
 * Accepts a file only when two checks pass in order. First, WinVerifyTrust runs on the path with
 * no UI and with revocation checking turned off, and must return 0. Second, the certificate
 * embedded in the file's signature is read and its thumbprint must equal one of the pinned
 * entries. On any failure, Verify returns false and sets its out string to the WinVerifyTrust
 * status, the unexpected signer's subject and thumbprint, or the exception message from reading
 * the signer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace launcher.App.SecModule
{
    /// <summary>
    ///   Accepts a file only if Windows verifies its Authenticode signature and its signer is one
    ///   of the certificates pinned below.
    /// </summary>
    public static class AuthenticodeVerifier
    {
        /// <summary>
        /// Compared against X509Certificate2.Thumbprint with a case-insensitive ordinal comparison,
        /// so the letter case of entries here does not matter; a file from any other signer fails
        /// even when WinVerifyTrust accepts it.
        /// </summary>
        static private readonly string[] AllowedSignerThumbprints = {
            "DB0CEC7CBB2461C814C7994A95BE3EF2529FF608"
        };

        static private readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;

        /// <summary>
        /// The native API reads cbStruct to know the layout, so VerifyTrust sets it to the
        /// marshaled size of each struct before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustFileInfo
        {
            public uint cbStruct;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;

            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WintrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WintrustData pWVTData);

        static public bool Verify(string path, out string error)
        {
            error = null;

            int status = VerifyTrust(path);
            if (status != 0)
            {
                // A nonzero status is reported as eight uppercase hex digits, so a negative
                // HRESULT-style result shows its full 32-bit pattern instead of a signed decimal.
                error = string.Format("WinVerifyTrust 0x{0:X8}", status);
                return false;
            }

            try
            {
                // CreateFromSignedFile reads the certificate from the file's embedded signature.
                // Any exception while reading it, such as a missing signature, is caught below and
                // turned into a false result.
                using (X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                {
                    foreach (string thumbprint in AllowedSignerThumbprints)
                    {
                        if (string.Equals(signer.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    error = "unexpected signer " + signer.Subject + " " + signer.Thumbprint;
                    return false;
                }
            }
            catch (Exception e)
            {
                error = "signer read failed " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Marshals the file info into unmanaged memory because WintrustData carries it only as a
        /// pointer. It returns the raw result of the verify call.
        /// </summary>
        static private int VerifyTrust(string path)
        {
            WintrustFileInfo fileInfo = new WintrustFileInfo();
            fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WintrustFileInfo));
            fileInfo.pcwszFilePath = path;

            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
            Marshal.StructureToPtr(fileInfo, pFile, false);

            WintrustData data = new WintrustData();
            data.cbStruct = (uint)Marshal.SizeOf(typeof(WintrustData));
            data.dwUIChoice = WTD_UI_NONE;
            data.fdwRevocationChecks = WTD_REVOKE_NONE;
            data.dwUnionChoice = WTD_CHOICE_FILE;
            data.pFile = pFile;
            data.dwStateAction = WTD_STATEACTION_VERIFY;
            data.dwProvFlags = WTD_REVOCATION_CHECK_NONE;

            // A local copy is needed because a static readonly field cannot be passed by ref.
            Guid action = WintrustActionGenericVerifyV2;
            try
            {
                return WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            }
            finally
            {
                // The close call releases the state handle that the verify call left in
                // hWVTStateData. It runs in the finally even when the verify call throws, and its
                // return value is ignored.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                // DestroyStructure frees the unmanaged copy of the path string made by
                // StructureToPtr before the block itself is freed.
                Marshal.DestroyStructure(pFile, typeof(WintrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
