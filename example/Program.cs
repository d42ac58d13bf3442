// The start of both apps: dotnet run --project example [-- --manufacturing] [--other-device]
// [--no-device] [--data DIR], then one command a line on standard input (see README.md).
using System;
using System.Linq;

int dataIndex = Array.IndexOf(args, "--data");
Scene scene = new Scene(args.Contains("--manufacturing"), args.Contains("--other-device"), args.Contains("--no-device"), dataIndex >= 0 ? args[dataIndex + 1] : "data");

string line;
while((line = Console.ReadLine()) != null)
    {
    if(line.Trim() == "")
        {
        continue;
        }
    try
        {
        string output = scene.Run(line);
        if(output != null)
            {
            Console.WriteLine(output);
            }
        }
    catch(Exception error)
        {
        Console.WriteLine("error: " + (error.InnerException ?? error).Message);
        }
    }
