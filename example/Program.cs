// The example's start: dotnet run --project example -- <spectra.mgf> <proteins.fasta> [parameters.txt]
using System;
using System.Collections.Generic;
using ProteomeDiscoverer.MSAmanda.Example;

// With fewer than two arguments, the usage line is printed and the program exits with code 2.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <spectra.mgf> <proteins.fasta> [parameters.txt]");
    return 2;
}
ExampleHost host;
Dictionary<string, string> values;
// A bad parameter file or value exits with code 1; other failures, such as a missing or malformed
// file, are not caught here.
try
{
    values = args.Length > 2 ? ExampleHost.ReadParameterFile(args[2]) : new Dictionary<string, string>();
    host = new ExampleHost(args[1], values);
}
catch (ParameterException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
host.Search(ExampleHost.ReadMgf(args[0]));
foreach (string message in host.Messages)
    Console.WriteLine("message: " + message);
foreach (string line in host.MatchLines())
    Console.WriteLine(line);
foreach (string line in host.ProteinScoreLines())
    Console.WriteLine(line);
foreach (string line in host.FilterLines(values))
    Console.WriteLine(line);
return 0;
