// Runs the licence service's stand-in (see LicensingStub.cs): it refuses every request.
await Stubs.Licensing.LicensingStub.Build(args).RunAsync();
