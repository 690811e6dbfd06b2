/*
 * Starts the echo service replacement: dotnet run --project stubs/EchoService -- --urls http://127.0.0.1:5080 --data DIR
 */
TemporalEchoes.EchoService.EchoServer.Build(args).Run();
