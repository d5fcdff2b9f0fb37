using Xunit;

// The board, the protocol events and the factory's data manager are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
