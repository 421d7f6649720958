using System;
using LorraRex;
using NLog;

// Decodes a pastedrive logical URL, prints the coder and the URL it encodes back to.
LogManager.Setup().LoadConfiguration(config => config.ForLogger().FilterMinLevel(LogLevel.Info).WriteToConsole());

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- \"pastedrive://<host>/<path>?<queries>\"");
    return;
}

var coder = new LogicalUrlCoder(new Url(args[0]));
Console.WriteLine(coder);
if (coder.ResourcePath != null)
{
    Console.WriteLine(coder.Url);
}
