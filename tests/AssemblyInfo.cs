using Xunit;

// L.Language is static: tests that set it must not run beside tests that read texts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
