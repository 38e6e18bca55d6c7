// Stand-in for System.Deployment.Application.ApplicationDeployment (ClickOnce): this application is not network deployed.
using System;

namespace System.Deployment.Application
{
    public sealed class ApplicationDeployment
    {
        private ApplicationDeployment()
        {
        }

        public static bool IsNetworkDeployed => false;

        public static ApplicationDeployment CurrentDeployment =>
            throw new InvalidOperationException("Application identity is not set: the application is not network deployed.");

        public Version CurrentVersion { get; }

        public Uri ActivationUri { get; }

        public bool IsFirstRun { get; }

        public DateTime TimeOfLastUpdateCheck { get; }

        public Version UpdatedVersion { get; }

        public Uri UpdateLocation { get; }
    }
}
