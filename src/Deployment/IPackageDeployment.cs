/*
 * Marks a package deployment backend; NativeDeployment is the implementation.
 */
namespace ZalreLia.Deployment;

internal interface IPackageDeployment
{
}
