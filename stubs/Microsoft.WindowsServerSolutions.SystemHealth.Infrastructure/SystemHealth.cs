// Stand-in for the Windows Server Solutions dashboard SDK (Microsoft.WindowsServerSolutions.SystemHealth.Infrastructure):
// only the health check and feature detail types that selderen derives from and the dashboard reads back.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.WindowsServerSolutions.SystemHealth.Infrastructure
{
    // Ordered from best to worst: a check keeps the worst status it meets.
    public enum SecurityFeatureHealthStatus
    {
        green,
        white,
        yellow,
        red,
        black
    }

    public class HealthCheckResult
    {
        public SecurityFeatureHealthStatus Status { get; set; }

        public string Detail { get; set; }
    }

    public abstract class HealthCheck
    {
        public abstract HealthCheckResult Execute();
    }

    public abstract class FeatureDetailGroup
    {
        private readonly Collection<KeyValuePair<string, string>> featureProperties = new Collection<KeyValuePair<string, string>>();

        // What the group added with AddFeatureProperty, in order, for the dashboard to show.
        public ReadOnlyCollection<KeyValuePair<string, string>> FeatureProperties
        {
            get
            {
                return new ReadOnlyCollection<KeyValuePair<string, string>>(featureProperties);
            }
        }

        public abstract Collection<HealthCheckResult> Execute();

        protected void AddFeatureProperty(string name, string value)
        {
            featureProperties.Add(new KeyValuePair<string, string>(name, value));
        }
    }
}
