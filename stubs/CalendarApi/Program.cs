// Starts the stand-in calendar API server: dotnet run --project stubs/CalendarApi -- <data file> <port>
// It serves on 127.0.0.1 until its standard input ends.
using CalendarApi;

using var server = CalendarApiServer.Start(args[0], int.Parse(args[1]));
Console.WriteLine($"serving {args[0]} at {server.BaseAddress}");
while (Console.ReadLine() != null)
{
}
