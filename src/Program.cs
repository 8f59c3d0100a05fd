/*
 * Starts the generic entry point with the V16 Exporter. Before that, it hooks assembly resolution
 * so Openness assemblies load from the file paths listed under the V16 registry key.
 */
using GenericUnits.CodeExporters;
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;

namespace V16Exporter
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += OpennessV16Resolver;

            GenericUnits.GenericDefaultEntryPoint.NoCrashReportOnFailure();
            DefaultEntryPoint.Main(args, new Exporter());
        }

        /// <summary>
        /// Takes the simple name before the first comma of the requested assembly and looks it up
        /// as a value under the registry key. It loads that file if it exists and otherwise returns
        /// null.
        /// </summary>
        private static Assembly OpennessV16Resolver(object sender, ResolveEventArgs args)
        {
            int index = args.Name.IndexOf(',');
            if (index == -1)
                return null;
            string name = args.Name.Substring(0, index);
            RegistryKey hk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Siemens\Automation\Openness\16.0\PublicAPI\14.0.1.0");
            if (hk == null)
                return null;
            object toload = hk.GetValue(name);
            hk.Dispose();
            if (toload != null)
            {
                string file = Path.GetFullPath(toload.ToString());
                if (File.Exists(file))
                {
                    return Assembly.LoadFrom(file);
                }
            }
            return null;
        }
    }
}
