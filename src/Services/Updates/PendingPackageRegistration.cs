/*
 * Asks the Windows App SDK whether a registration is pending; exceptions reach the caller.
 */
using Microsoft.Windows.Management.Deployment;

namespace ZalreLia.Services.Updates;

internal static class PendingPackageRegistration
{
    internal static bool Query(string currentPackageFullName)
        => PackageDeploymentManager.GetDefault().IsPackageRegistrationPending(currentPackageFullName);
}
