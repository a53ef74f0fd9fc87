// Creates a bundled model file from a central model, as a caller of the client library would.
// Usage: CreateBundledFile <server> <model path> <user> <destination>
using System;
using CommandServiceClient;

if (args.Length != 4)
{
    Console.Error.WriteLine("Usage: CreateBundledFile <server> <model path> <user> <destination>");
    return 2;
}

string server = args[0];
try
{
    bool created = DataStorageToolClient.CreateRvtFileFromCentralModel(args[1], args[3], ref server, args[2], false, false);
    Console.WriteLine(created ? "Created " + args[3] + " from " + args[1] + " on " + server : "No bundled file was created.");
    return created ? 0 : 1;
}
catch (Exception e)
{
    Console.WriteLine("Failed: " + e.GetType().Name + ": " + e.Message);
    return 1;
}
