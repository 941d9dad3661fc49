// Replacement of the airline's backend: start with
//   dotnet run --project stubs/Backend --urls http://127.0.0.1:5080
// and point the client at it with QUASAVIA_API_URL=http://127.0.0.1:5080
Quasavia.Backend.ServerSostitutivo.Crea(args).Run();
