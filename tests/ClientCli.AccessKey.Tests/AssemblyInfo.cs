using Xunit;

// One config.xml, one driver/ folder and fixed service ports beside the test assembly: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
