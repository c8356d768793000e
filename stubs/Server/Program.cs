// Stand-in for the GarviRia server, which is not part of this code base and is not rebuilt here.
// A plain ASP.NET Core minimal API with in-memory state, so the client's services have something
// real to talk to: JSON in snake_case, Bearer tokens from /api/auth/login, 127.0.0.1 at --urls.
using GarviRia.StandIn;

var app = StandInServer.Create(args);
app.Run();
