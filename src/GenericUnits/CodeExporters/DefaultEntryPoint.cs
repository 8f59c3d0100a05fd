using GenericUnits.Utils;
using System;

namespace GenericUnits.CodeExporters
{
    /// <summary>
    /// Entry point of the code exporters: the process exit code is 0 when the project was opened and
    /// walked, 1 otherwise.
    /// </summary>
    public class DefaultEntryPoint : GenericDefaultEntryPoint
    {
        public static void Main(string[] args, GenericExporter exporter)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: " + AppDomain.CurrentDomain.FriendlyName + " <project file> <output folder>");
                Environment.ExitCode = 1;
                return;
            }
            try
            {
                Environment.ExitCode = exporter.Export(args[0], args[1]) ? 0 : 1;
            }
            catch (Exception e) when (!CrashReportOnFailure)
            {
                OutputFormatter.OutputException(e);
                Environment.ExitCode = 1;
            }
        }
    }
}
