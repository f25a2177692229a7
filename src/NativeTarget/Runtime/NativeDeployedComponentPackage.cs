using NationalInstruments.ExecutionFramework;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Package of deployed component.
    /// </summary>
    public sealed class NativeDeployedComponentPackage : IDeployedPackage
    {
        /// <summary>
        /// Gets the deployed Component.
        /// </summary>
        public ExecutableComponentToken DeployedComponent { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeDeployedComponentPackage"/> class.
        /// </summary>
        /// <param name="runtimeEntityIdentity">Identity of the package.</param>
        /// <param name="deployedComponent">Deployed component package.</param>
        public NativeDeployedComponentPackage(IRuntimeEntityIdentity runtimeEntityIdentity, ExecutableComponentToken deployedComponent)
        {
            // Both values are stored as given, without null checks; nothing here changes
            // DeployedComponent after construction.
            DeployedComponent = deployedComponent;
            DeployedPackageIdentity = runtimeEntityIdentity;
        }

        /// <summary>
        /// Gets the Identity of the package.
        /// </summary>
        public IRuntimeEntityIdentity DeployedPackageIdentity {get; }
    }
}
