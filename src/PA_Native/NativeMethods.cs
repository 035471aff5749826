/*
 * Declares the native calls the helper makes into ole32, user32 and kernel32, with the enum
 * members and the result constant that callers pass in or compare against.
 */
using System;
using System.Runtime.InteropServices;

namespace PA_Native
{
    /// <summary>
    /// Windows API calls of the helper. Under Mono, PA_Native.dll.config maps GetCurrentThreadId to libc's gettid.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// This is the HRESULT success value, and CoInitializeSecurity returns an HRESULT.
        /// </summary>
        public const int S_OK = 0;

        // RPC_C_AUTHN_LEVEL_*
        public enum RpcAuthnLevel : uint
        {
            PktPrivacy = 6
        }

        // RPC_C_IMP_LEVEL_*
        public enum RpcImpLevel : uint
        {
            Delegate = 4
        }

        // EOLE_AUTHENTICATION_CAPABILITIES
        [Flags]
        public enum EoAuthnCap : uint
        {
            /// <summary>
            /// Zero sets no capability flags.
            /// </summary>
            None = 0
        }

        [DllImport("ole32.dll")]
        public static extern int CoInitializeSecurity(IntPtr pSecDesc, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1,
            RpcAuthnLevel dwAuthnLevel, RpcImpLevel dwImpLevel, IntPtr pAuthList, EoAuthnCap dwCapabilities, IntPtr pReserved3);

        /// <summary>
        /// CharSet.Unicode marshals both strings as UTF-16, which matches the wide-character W
        /// entry point.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();
    }
}
