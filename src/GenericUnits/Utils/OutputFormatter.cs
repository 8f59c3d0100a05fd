using System;

namespace GenericUnits.Utils
{
    /// <summary>
    /// Prints one line per message on the console, errors on standard error.
    /// </summary>
    public static class OutputFormatter
    {
        public static void OutputInformation(string message)
        {
            Console.WriteLine(message);
        }

        public static void OutputException(Exception e)
        {
            Console.Error.WriteLine("Error: " + e.GetType().Name + ": " + e.Message);
        }

        public static void OutputFatalError(string message)
        {
            Console.Error.WriteLine("Fatal error: " + message);
        }
    }
}
