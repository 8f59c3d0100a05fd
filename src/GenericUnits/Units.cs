namespace GenericUnits
{
    /// <summary>
    /// Controller family of an exported device.
    /// </summary>
    public enum CPUType
    {
        ControllerUnknown
    }

    /// <summary>
    /// Kind of an exported unit, as written in the index.
    /// </summary>
    public enum UnitType
    {
        Unknown,
        OrganisationBlock,
        FunctionBlock,
        Function,
        DataBlock,
        DocumentationBlock,
        Tags,
        UDT
    }

    /// <summary>
    /// Language of an exported unit, as written in the index.
    /// </summary>
    public enum UnitLanguage
    {
        Unknown,
        Undefined,
        CFC,
        DB,
        SCL,
        STL,
        FunctionBlockDiagram,
        Ladder,
        CEM,
        ProDiagOB,
        Graph,
        ProDiag,
        AwlSource,
        AwlDeclaration,
        JSON
    }

    /// <summary>
    /// Common behaviour of the entry points: by default an exception that ends a run is left to the
    /// runtime and its crash report.
    /// </summary>
    public class GenericDefaultEntryPoint
    {
        protected static bool CrashReportOnFailure = true;

        /// <summary>
        /// From now on the entry point reports an exception that ends a run and exits with 1.
        /// </summary>
        public static void NoCrashReportOnFailure()
        {
            CrashReportOnFailure = false;
        }
    }
}
