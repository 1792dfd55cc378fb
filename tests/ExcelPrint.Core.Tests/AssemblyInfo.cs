// The client proxies share one session (ClientSession.Context), as one logged-in client does.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
