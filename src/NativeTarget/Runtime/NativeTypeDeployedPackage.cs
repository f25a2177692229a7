using NationalInstruments.DataTypes;
using NationalInstruments.ExecutionFramework;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Implementation of an IDeployedPackage for native types.
    /// </summary>
    public sealed class NativeTypeDeployedPackage : IDeployedPackage
    {
        /// <summary>
        /// Construct an instance of NativeTypeDeployedPackage.
        /// </summary>
        /// <param name="runtimeEntityIdentity">The unique runtime identity.</param>
        public NativeTypeDeployedPackage(IRuntimeEntityIdentity runtimeEntityIdentity)
        {
            // The identity is stored as given. A null identity is not checked here.
            DeployedPackageIdentity = runtimeEntityIdentity;
        }

        /// <summary>
        /// The runtime identity of the package.
        /// </summary>
        public IRuntimeEntityIdentity DeployedPackageIdentity { get; }
    }
}
