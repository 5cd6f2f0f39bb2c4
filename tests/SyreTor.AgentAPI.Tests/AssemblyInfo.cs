using Xunit;

// The Agent processes that the tests start and stop are seen by every test: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
