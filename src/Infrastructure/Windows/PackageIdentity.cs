/*
 * Detects whether the process has package identity by calling GetCurrentPackageFullName with a
 * zero-length buffer and reading only the result code.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalreLia.Infrastructure.Windows
{
    internal static class PackageIdentity
    {
        private const int ErrorInsufficientBuffer = 0x7A;
        private const int AppModelErrorNoPackage = 15700;

        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, IntPtr packageFullName);

        public static bool IsPackaged => TryGetIsPackaged(out bool packaged) && packaged;

        /// <summary>
        /// Returns true when the answer is known: 15700 means unpackaged, and an
        /// insufficient-buffer result with a nonzero length means packaged. Any other code or an
        /// exception leaves the answer unknown, which IsPackaged treats as not packaged.
        /// </summary>
        internal static bool TryGetIsPackaged(out bool packaged)
        {
            packaged = false;
            try
            {
                uint length = 0;
                int result = GetCurrentPackageFullName(ref length, IntPtr.Zero);
                if (result == AppModelErrorNoPackage)
                    return true;
                if (result != ErrorInsufficientBuffer || length == 0)
                    return false;
                packaged = true;
                return true;
            }
            catch { return false; }
        }
    }
}
