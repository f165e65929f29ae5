// Stand-in for the outside online request service. Run it on a port of this machine:
// dotnet run --project stubs/OnlineRequestService -- --urls http://127.0.0.1:5080
OnlineRequestStandIn.RequestServiceStandIn.Create(args).Run();
