/*
 * Declares the native calls and the data layout that a file signature check needs. A caller builds
 * a WinTrustData for one file path, passes it to WinVerifyTrust, then disposes it to free the
 * unmanaged file information. The crypt32 calls read signer data from a signed file through the
 * message handle that CryptQueryObject returns.
 */
using System;
using System.Runtime.InteropServices;

// Declarations of the Windows signature API (wintrust.dll, crypt32.dll) that FileSignatureHandler calls.
// Declarations only: where these libraries are missing the call fails and the signature check refuses the file.
namespace Mimera.GatewayCoreConfiguration.Validate.Security
{
    /// <summary>crypt32.dll: the calls that read the signer information of a signed file.</summary>
    public static class WinCrypt
    {
        /// <summary>OID of a counter signature.</summary>
        public const string szOID_RSA_counterSign = "1.2.840.113549.1.9.6";

        /// <summary>OID of the signing time.</summary>
        public const string szOID_RSA_signingTime = "1.2.840.113549.1.9.5";

        /// <summary>
        /// The three ref handles go in as IntPtr.Zero and come back holding the certificate store,
        /// message and context that were found.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CryptQueryObject(int dwObjectType, IntPtr pvObject, int dwExpectedContentTypeFlags, int dwExpectedFormatTypeFlags,
            int dwFlags, out int pdwMsgAndCertEncodingType, out int pdwContentType, out int pdwFormatType, ref IntPtr phCertStore, ref IntPtr phMsg, ref IntPtr ppvContext);

        /// <summary>
        /// This overload passes IntPtr.Zero as pvData so that pcbData returns the size needed; the
        /// byte[] overload then fills a buffer of that size.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex, IntPtr pvData, ref int pcbData);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex, [In, Out] byte[] pvData, ref int pcbData);
    }
}

namespace Mimera.GatewayCoreConfiguration.Validate.Security.SecurityWinTrust
{
    public enum WinTrustDataUiChoice : uint { None = 2 }

    public enum WinTrustDataUiContext : uint { Execute = 0 }

    public enum WinTrustDataRevocationChecks : uint { None = 0, WholeChain = 1 }

    public enum WinTrustDataChoice : uint { File = 1 }

    public enum WinTrustDataStateAction : uint { Ignore = 0, Verify = 1 }

    [Flags]
    public enum WinTrustDataProvFlags : uint { RevocationCheckNone = 0x10 }

    /// <summary>WINTRUST_FILE_INFO: the file whose signature is verified.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WinTrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>WINTRUST_DATA for a file, with the file information held in unmanaged memory until disposed.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public sealed class WinTrustData : IDisposable
    {
        /// <summary>
        /// LayoutKind.Sequential lays the fields out in declaration order, which must match
        /// WINTRUST_DATA; reordering, adding or removing a field breaks the native call. The size
        /// is taken from this class so the native side sees its real length.
        /// </summary>
        private uint mStructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
        private IntPtr mPolicyCallbackData = IntPtr.Zero;
        private IntPtr mSIPClientData = IntPtr.Zero;
        public WinTrustDataUiChoice UIChoice = WinTrustDataUiChoice.None;
        public WinTrustDataRevocationChecks RevocationChecks = WinTrustDataRevocationChecks.None;
        private WinTrustDataChoice mUnionChoice = WinTrustDataChoice.File;
        /// <summary>
        /// This is the union slot that mUnionChoice = File selects; it points to the
        /// WinTrustFileInfo block that the constructor allocates.
        /// </summary>
        private IntPtr mFileInfo;
        public WinTrustDataStateAction StateAction = WinTrustDataStateAction.Ignore;
        private IntPtr mStateData = IntPtr.Zero;
        private IntPtr mURLReference = IntPtr.Zero;
        public WinTrustDataProvFlags ProvFlags = WinTrustDataProvFlags.RevocationCheckNone;
        public WinTrustDataUiContext UIContext = WinTrustDataUiContext.Execute;

        /// <summary>
        /// Makes two CoTaskMem allocations, the UTF-16 path and the WinTrustFileInfo block holding
        /// it, and both stay alive until Dispose.
        /// </summary>
        public WinTrustData(string fileName)
        {
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                FilePath = Marshal.StringToCoTaskMemUni(fileName)
            };
            mFileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            // fDeleteOld is false because the block is newly allocated and holds no old structure
            // to free.
            Marshal.StructureToPtr(fileInfo, mFileInfo, false);
        }

        public void Dispose()
        {
            if (mFileInfo != IntPtr.Zero)
            {
                // Reads the structure back to recover the path pointer, so that the path is freed
                // before the block holding it; zeroing mFileInfo makes a second Dispose do
                // nothing.
                var fileInfo = (WinTrustFileInfo)Marshal.PtrToStructure(mFileInfo, typeof(WinTrustFileInfo));
                Marshal.FreeCoTaskMem(fileInfo.FilePath);
                Marshal.FreeCoTaskMem(mFileInfo);
                mFileInfo = IntPtr.Zero;
            }
        }
    }

    /// <summary>wintrust.dll: verifies the Authenticode signature of a file.</summary>
    public static class WinTrust
    {
        /// <summary>
        /// Returns 0 when the file's signature verifies; any other value is an error code. The Guid
        /// is marshalled by pointer.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern int WinVerifyTrust([In] IntPtr hwnd, [In, MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, [In] WinTrustData pWVTData);
    }
}
