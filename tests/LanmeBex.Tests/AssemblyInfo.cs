using Xunit;

// The tests share the device stand-in's fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
