/*
 * Starts the app again through its package identity: it reads the package family name and asks
 * Explorer to open that package's App entry.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ZalreLia.Infrastructure.Windows
{
    internal static class PackagedApplicationLauncher
    {
        private const string ApplicationId = "App";

        public static void Activate()
        {
            string packageFamilyName = global::Windows.ApplicationModel.Package.Current.Id.FamilyName;
            if (string.IsNullOrWhiteSpace(packageFamilyName))
                throw new InvalidOperationException("The current process has no package family name.");

            string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            ProcessStartInfo launch = new ProcessStartInfo
            {
                FileName = explorer,
                Arguments = $"shell:AppsFolder\\{packageFamilyName}!{ApplicationId}",
                UseShellExecute = true
            };
            // A null result means the shell started no new process for this request.
            if (Process.Start(launch) == null)
                throw new InvalidOperationException("Windows Shell did not accept the package activation request.");
        }
    }
}
