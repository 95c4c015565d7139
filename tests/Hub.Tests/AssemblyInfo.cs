// The launcher keeps its state in one settings file and static caches, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
