using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RarityHUD.Tests
{
    /// <summary>Tests that run the host in this process share the game's static state: they run alone, after the others.</summary>
    [CollectionDefinition("in-process", DisableParallelization = true)]
    public class InProcess { }

    /// <summary>Runs stubs/Host on a scenario in a fresh folder, as the start does, and reads what it printed.</summary>
    internal class HostRun
    {
        public readonly string Output, Folder;
        public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "RarityHUD.cfg");

        public HostRun(string scenario, string config = null, string folder = null)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory("rarityhud").FullName;
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, config);
            }
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Host.dll") + "\"")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using Process p = Process.Start(start);
            p.StandardInput.Write(scenario);
            p.StandardInput.Close();
            Output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }

        /// <summary>The output of each dump, in order.</summary>
        public string[] Dumps => Regex.Split(Output, "(?m)^(?=HUDSimple)").Skip(1).ToArray();

        /// <summary>The line naming this object in a dump (the first one), with the lines of its children.</summary>
        public static string Node(string dump, string name, int lines = 1)
        {
            string[] all = dump.Split('\n');
            int i = Array.FindIndex(all, l => l.TrimStart().StartsWith(name + " ") || l.Trim() == name);
            return i < 0 ? null : string.Join("\n", all.Skip(i).Take(lines));
        }

        /// <summary>The first quoted text shown on the line of this object, or after it.</summary>
        public static string Text(string dump, string name, string child = null)
        {
            string node = Node(dump, name, 8);
            if (node == null) return null;
            if (child != null) node = Node(node, child);
            Match m = Regex.Match(node ?? "", "text \"(.*?)\"( font|$)", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
