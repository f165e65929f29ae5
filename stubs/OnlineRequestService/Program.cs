// Stand-in for the outside online request service. Run it on port 80, which the program's
// client needs for its live socket: dotnet run --project stubs/OnlineRequestService -- --urls http://127.0.0.1:80
OnlineRequestStandIn.RequestServiceStandIn.Create(args).Run();
