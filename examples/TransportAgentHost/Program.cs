// Example host of the transport agent (004): does the Exchange transport service's part and no more.
// It creates the agent's factory, creates an agent on an SmtpServer that accepts the domains given,
// raises OnSubmittedMessage for each .eml file, prints what the agent did and writes the resulting
// message (and any copy the agent forked) beside the input.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using JalviBex.AntiVirus.Exchange.Transport;

namespace TransportAgentHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: TransportAgentHost <accepted-domain>[,<accepted-domain>...] <message.eml>...");
                return 1;
            }

            SmtpServer server = new SmtpServer();
            foreach (string domain in args[0].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                server.AcceptedDomains.Add(new AcceptedDomain(domain.Trim(), true));

            TransportAgentFactory factory = new TransportAgentFactory();
            RoutingAgent agent = factory.CreateAgent(server);

            for (int i = 1; i < args.Length; i++)
            {
                MailItem mailItem;
                using (FileStream input = File.OpenRead(args[i]))
                    mailItem = new MailItem(input);
                SubmittedMessageEventSource source = new SubmittedMessageEventSource(mailItem);

                Console.WriteLine("{0}: from <{1}> to {2}", args[i], mailItem.FromAddress, Recipients(mailItem));
                agent.RaiseSubmittedMessage(source, new QueuedMessageEventArgs(mailItem));

                Console.WriteLine("  deleted: {0}, deferred: {1}", source.Deleted ? "yes" : "no",
                    source.DeferredFor.HasValue ? "for " + source.DeferredFor.Value : "no");
                foreach (RecipientExpansionInfo expansion in source.Expansions)
                    Console.WriteLine("  recipient <{0}> expanded to {1}", expansion.Recipient.Address, string.Join(", ", Array.ConvertAll(expansion.Addresses, a => "<" + a + ">")));
                foreach (KeyValuePair<string, object> property in mailItem.Properties)
                    Console.WriteLine("  property {0} = {1}", property.Key, property.Value);

                string output = Path.ChangeExtension(args[i], ".out.eml");
                Write(mailItem, output);
                Console.WriteLine("  message to {0} written to {1}", Recipients(mailItem), output);
                for (int f = 0; f < source.Forks.Count; f++)
                {
                    output = Path.ChangeExtension(args[i], ".fork" + (f + 1) + ".eml");
                    Write(source.Forks[f], output);
                    Console.WriteLine("  forked copy to {0} written to {1}", Recipients(source.Forks[f]), output);
                }
            }

            factory.Close();
            // closed once, as the transport service does: no second Close from the finalizer while the runtime shuts down
            GC.SuppressFinalize(factory);
            return 0;
        }

        private static string Recipients(MailItem mailItem)
        {
            List<string> list = new List<string>();
            foreach (EnvelopeRecipient recipient in mailItem.Recipients)
                list.Add("<" + recipient.Address + ">");
            return list.Count > 0 ? string.Join(", ", list.ToArray()) : "(no recipients)";
        }

        private static void Write(MailItem mailItem, string path)
        {
            using (Stream content = mailItem.GetMimeReadStream())
            using (FileStream output = File.Create(path))
                content.CopyTo(output);
        }
    }
}
