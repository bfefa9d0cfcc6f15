// The core, the archive and the scheduler keep static state (alldata, Quartz, ModelBase): test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
