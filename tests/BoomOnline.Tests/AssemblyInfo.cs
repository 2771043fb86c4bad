using Xunit;

// Session.LocalMachineId, the Steam stand-in's identity and GameAdapter.Active are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
