using Xunit;

// The game is one world per process: scenes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
