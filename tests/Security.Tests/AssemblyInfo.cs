using Xunit;

// One Storage.db, one config.xml and one key store beside the test assembly: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
