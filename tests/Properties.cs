using Xunit;

// ConnectBrabenex keeps one static pipe, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
