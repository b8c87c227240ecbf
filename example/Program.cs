// Plays Exchange's part: creates each named agent factory in the order given, as Exchange's agent
// list would, and hands each message through the agents' OnSubmittedMessage in that order.
// Run: mono Example.exe BASEFOLDER FACTORY[,FACTORY...] MESSAGE.eml...
using System;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: mono Example.exe BASEFOLDER FACTORY[,FACTORY...] MESSAGE.eml...");
            return 2;
        }
        FenveTia.RaldaRix.basefolder = args[0].TrimEnd('/') + "/";
        var assemblies = new[] { typeof(FenveTia.RaldaRixFactory).Assembly, typeof(WeldaRix.WeldaRixFactory).Assembly };
        var agents = args[1].Split(',')
            .Select(name => assemblies.Select(assembly => assembly.GetType(name.Trim())).First(type => type != null))
            .Select(type => ((RoutingAgentFactory)Activator.CreateInstance(type)).CreateAgent(new SmtpServer()))
            .ToList();
        foreach (string path in args.Skip(2))
        {
            MailItem item;
            using (Stream stream = File.OpenRead(path))
            {
                item = new MailItem(stream);
            }
            RoutingAgent deletedBy = agents.FirstOrDefault(agent => agent.SubmitMessage(item));
            if (deletedBy != null)
            {
                Console.WriteLine(path + ": deleted from the queue by " + deletedBy.GetType().FullName);
                continue;
            }
            Console.WriteLine(path + ": goes on as");
            item.Message.MimeDocument.WriteTo(Console.OpenStandardOutput());
            Console.WriteLine();
        }
        return 0;
    }
}
