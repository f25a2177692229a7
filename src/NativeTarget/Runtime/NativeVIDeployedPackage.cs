using NationalInstruments.ExecutionFramework;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Implementation of IVIDeployedPackage.
    /// </summary>
    public sealed class NativeVIDeployedPackage : IDeployedPackage
    {
        /// <summary>
        /// Gets the deployed VI.
        /// </summary>
        public VIReference DeployedVI { get; private set; }

        /// <summary>
        /// Gets the front panel.
        /// </summary>
        public string FrontPanel { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeVIDeployedPackage"/> class.
        /// </summary>
        /// <param name="runtimeEntityIdentity">Identity of the package.</param>
        /// <param name="deployedVI">The deployed VI.</param>
        /// <param name="frontPanel">The front panel.</param>
        public NativeVIDeployedPackage(IRuntimeEntityIdentity runtimeEntityIdentity, VIReference deployedVI, string frontPanel)
        {
            // Stored as given, with no check for VIReference.Null or a null front panel; nothing
            // here changes DeployedVI or FrontPanel after construction.
            DeployedVI = deployedVI;
            FrontPanel = frontPanel;
            DeployedPackageIdentity = runtimeEntityIdentity;
        }

        /// <summary>
        /// Gets the Identity of the package.
        /// </summary>
        public IRuntimeEntityIdentity DeployedPackageIdentity { get; }
    }
}
