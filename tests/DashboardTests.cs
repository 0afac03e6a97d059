using System.Collections.ObjectModel;
using Microsoft.WindowsServerSolutions.SystemHealth.Infrastructure;
using selderen;
using Xunit;

public class DashboardTests
{
    // The status source is a COM object Mono cannot create: every check falls into black, the details stay empty.
    [Fact]
    public void ChecksAndDetailsWithoutMainService()
    {
        foreach (HealthCheck check in new HealthCheck[] { new AVFeaturesCheck(), new AUACheck(), new SpamCheck() })
        {
            HealthCheckResult result = check.Execute();
            Assert.Equal(SecurityFeatureHealthStatus.black, result.Status);
            Assert.Equal("Main Service is unavailable", result.Detail);
        }
        foreach (FeatureDetailGroup group in new FeatureDetailGroup[] { new AVDetails(), new SpamDetails() })
        {
            Collection<HealthCheckResult> results = group.Execute();
            Assert.Empty(results);
            Assert.Empty(group.FeatureProperties);
        }
    }
}
