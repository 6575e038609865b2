using Xunit;

// The master keeps its state in StaticData, so its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
