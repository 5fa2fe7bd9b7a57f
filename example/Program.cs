// The start: plays the host for the plug-in and reads one command a line from standard input.
using System;
using System.IO;
using PlayerCustomizer.Example;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <gameDir> [--mp server|client <clientId>]");
    return 2;
}

string role = null;
uint clientId = 0;
int mp = Array.IndexOf(args, "--mp");
if (mp >= 0 && args.Length > mp + 2)
{
    role = args[mp + 1];
    clientId = uint.Parse(args[mp + 2]);
}

var host = new GameHost(Path.GetFullPath(args[0]), role, clientId);
host.Start();
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    Console.Write(host.Run(line));
host.Stop();
return 0;
