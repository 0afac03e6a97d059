// Stands in for the setup of the JalviBex Management Agent: registers its installation path in the registry
// (where JalviBex's DllLoader and sessions look for it) and creates its policy file there.
using System;
using System.IO;
using Microsoft.Win32;

namespace ManagementAgent
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ManagementAgent.exe <installation folder>");
                return 1;
            }
            Agent agent = Install(args[0]);
            Console.WriteLine("Management Agent installed at {0}", Path.GetFullPath(args[0]));
            Console.WriteLine("policies: {0}", agent.PolicyPath);
            Console.WriteLine("log:      {0}", agent.LogPath);
            return 0;
        }

        /// <summary>Registers the folder as the agent's installation path and opens the agent there.</summary>
        public static Agent Install(string folder)
        {
            string path = Path.GetFullPath(folder);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Agent.RegistryKey))
                key.SetValue(Agent.RegistryValue, path);
            Agent agent = new Agent(path);
            if (!File.Exists(agent.PolicyPath))
                PolicyFile.Save(agent.PolicyPath, new System.Collections.Generic.List<StoredPolicy>());
            return agent;
        }
    }
}
