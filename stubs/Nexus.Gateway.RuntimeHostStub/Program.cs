// STAND-IN, not the product: a plain stand-in for the runtime-host broker at the far end of
// GatewayRuntimeHostClient's pipe. It listens on the client's pipe name (or the one given as the
// first argument) and answers SubmitCandidate, GetResult and AckResult; see RuntimeHostStubPeer.
// Start: dotnet run --project stubs/Nexus.Gateway.RuntimeHostStub [-- <pipe name>]
using Nexus.Gateway.RuntimeHostStub;

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
var pipeName = args.Length > 0 ? args[0] : RuntimeHostStubPeer.DefaultPipeName;
Console.WriteLine($"Runtime-host stand-in listening on pipe {pipeName}");
await new RuntimeHostStubPeer(pipeName).RunAsync(stop.Token);
