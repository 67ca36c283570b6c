// The plugin keeps static state (Plugin.Instance, CashierHost.Manager, LicenseGate.Client, Secrets),
// so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
