// The service, its settings folder, token file, pipe name and API address are process- and machine-wide,
// so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
