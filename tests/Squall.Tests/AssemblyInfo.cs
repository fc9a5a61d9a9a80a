using Xunit;

// The Unity stand-in runs one engine per process: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
