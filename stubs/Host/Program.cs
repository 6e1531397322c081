// Stand-in for the host: plays the virtual-desktop agent that loads the plug-in, and a WMI client.
// It starts the plug-in, runs the commands it reads from standard input, one a line (see the
// README), and stops the plug-in when the input ends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Instrumentation;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Cds.CommandQueueInterface;
using Obrotro.UPM.Wmi;

static class Program
{
    static void Main()
    {
        var plugin = new VdaPlugin();
        plugin.StartPlugin();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A word in double quotes may hold spaces.
            string[] words = Regex.Matches(line, "\"([^\"]*)\"|\\S+").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            if (words.Length == 0 || words[0].StartsWith("#"))
                continue;
            try
            {
                if (!Run(words, line))
                    Console.WriteLine("? can't read: {0}", line);
            }
            catch (Exception e)
            {
                Console.WriteLine("! {0}: {1}", line, e.Message);
            }
        }

        plugin.StopPlugin();
    }

    static bool Run(string[] words, string line)
    {
        switch (words[0] + "/" + words.Length)
        {
            case "prepare/2":
                SessionNotifications.DeliverPrepareSession(Guid.Parse(words[1]));
                return true;
            case "logon/4":
                WriteSessionKeys(Guid.Parse(words[1]), uint.Parse(words[2]), words[3]);
                SessionNotifications.DeliverLogon(Guid.Parse(words[1]));
                return true;
            case "prelogoff/2":
                SessionNotifications.DeliverPreLogoff(Guid.Parse(words[1]));
                return true;
            case "terminate/2":
                SessionNotifications.DeliverTerminate(Guid.Parse(words[1]));
                return true;
            case "query/2":
                foreach (IDictionary<string, object> instance in WmiClient.Query(words[1]))
                    Console.WriteLine("{0} {1}", words[1], string.Join(" ", instance.Select(p => p.Key + "=" + Text(p.Value))));
                return true;
            case "sleep/2":
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                return true;
        }

        if (words[0] == "broker" && words.Length >= 2)
        {
            // The payload is the rest of the line, so a backup path may hold spaces.
            string[] parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            CommandQueue.DeliverMessageFromBroker(new PluginCommandQueueMessage { CommandName = parts[1], PayLoad = parts.Length > 2 ? parts[2] : null });
            return true;
        }
        if (words[0] == "call" && words.Length >= 4)
        {
            Dictionary<string, string> keys = words[2] == "-" ? null : words[2].Split(',')
                .Select(k => k.Split(new[] { '=' }, 2)).ToDictionary(k => k[0], k => k[1]);
            object result = WmiClient.Invoke(words[1], keys, words[3], words.Skip(4).ToArray());
            Console.WriteLine("{0}.{1} => {2}", words[1], words[3], Text(result));
            return true;
        }
        return false;
    }

    /// <summary>What the agent writes for a new session before it tells the plug-in.</summary>
    static void WriteSessionKeys(Guid sessionKey, uint sessionNumber, string userSid)
    {
        using (RegistryKey sessions = Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\ICA\Session"))
        {
            using (RegistryKey ctxSessions = sessions.CreateSubKey("CtxSessions"))
                ctxSessions.SetValue("{" + sessionKey + "}", (int)sessionNumber, RegistryValueKind.DWord);
            using (RegistryKey connection = sessions.CreateSubKey(sessionNumber + @"\Connection"))
                connection.SetValue("UserSid", userSid);
            sessions.CreateSubKey(sessionNumber + @"\Telemetry").Close();
        }
    }

    static string Text(object value) =>
        value == null ? "(null)" : value is DateTime time ? time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
        : Convert.ToString(value, CultureInfo.InvariantCulture);
}
