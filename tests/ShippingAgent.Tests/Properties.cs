using Xunit;

// The store stand-ins keep one in-memory store each, which every test reloads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
