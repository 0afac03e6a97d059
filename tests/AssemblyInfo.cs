using Xunit;

// The parts keep process-wide state (settings singletons, the registry, fixed ports): run test classes one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
