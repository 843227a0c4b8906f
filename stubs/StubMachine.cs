// Reads the stand-in machine: the folder that the environment variable STUB_MACHINE names, holding
// what a real Windows machine would report to WMI, to device enumeration and to the video
// diagnostics engine. Read afresh on each query.
using System;
using System.Collections.Generic;
using System.IO;

namespace Torritix.GalveVex.Stubs
{
    internal static class StubMachine
    {
        /// <summary>
        /// The path of a file of the stand-in machine.
        /// </summary>
        public static string PathOf(string fileName)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("STUB_MACHINE") ?? ".", fileName);
        }

        /// <summary>
        /// The instances of a list file: Property=Value lines, a blank line between instances.
        /// Null when the file does not exist.
        /// </summary>
        public static List<Dictionary<string, string>> ReadInstances(string fileName)
        {
            var path = PathOf(fileName);
            if (!File.Exists(path))
            {
                return null;
            }

            var instances = new List<Dictionary<string, string>>();
            Dictionary<string, string> current = null;
            foreach (var line in File.ReadAllLines(path))
            {
                var separator = line.IndexOf('=');
                if (separator < 0)
                {
                    current = null;
                    continue;
                }

                if (current == null)
                {
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    instances.Add(current);
                }

                current[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }

            return instances;
        }
    }
}
