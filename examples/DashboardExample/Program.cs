/*
 * Runs each health check in turn and prints its type name with the Status and Detail of its
 * result, then runs each feature detail group and prints its result count and every
 * FeatureProperties key and value.
 */
using System;
using Microsoft.WindowsServerSolutions.SystemHealth.Infrastructure;
using selderen;

namespace DashboardExample
{
    // Does the dashboard's part: runs selderen's health checks and feature details and prints what they return.
    class Program
    {
        static void Main(string[] args)
        {
            HealthCheck[] checks = { new AVFeaturesCheck(), new AUACheck(), new SpamCheck() };
            foreach (HealthCheck check in checks)
            {
                HealthCheckResult result = check.Execute();
                Console.WriteLine("{0}: {1} {2}", check.GetType().Name, result.Status, result.Detail);
            }

            FeatureDetailGroup[] groups = { new AVDetails(), new SpamDetails() };
            foreach (FeatureDetailGroup group in groups)
            {
                // C# evaluates arguments left to right, so FeatureProperties is counted and listed
                // only after Execute has run.
                Console.WriteLine("{0}: {1} result(s), {2} feature properties", group.GetType().Name, group.Execute().Count, group.FeatureProperties.Count);
                foreach (var property in group.FeatureProperties)
                {
                    Console.WriteLine("  {0} = {1}", property.Key, property.Value);
                }
            }
        }
    }
}
