using Xunit;

// The tests share the default logger, the stand-ins and the directory: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
