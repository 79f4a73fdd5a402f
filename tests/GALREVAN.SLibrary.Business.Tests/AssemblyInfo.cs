// Hangfire keeps process-wide state (JobStorage.Current, which the product's static BackgroundJob.Enqueue
// calls use, and the log provider, which points at the ILoggerFactory of the host that configured it
// last). Hosts of several test classes running at once would enqueue into one another's storage and log
// through one another's (disposed) logger factories, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
