// The in-memory DAO layer (StubDataSource) and the Core facades are process-wide, so test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
