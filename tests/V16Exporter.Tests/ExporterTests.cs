/*
 * Tests the built exporter as a separate process. ExportFixture copies Plant.ap16 into a fresh
 * temporary folder, runs V16Exporter.exe under Mono once, and keeps the exit code, the printed
 * text and the loaded index.xml. xUnit shares that single run with every test through
 * IClassFixture. Most tests compare index entries, flattened into attribute strings, and files in
 * the device folders. Others start further runs with a separate registry folder or a missing
 * project to check the failure paths. The last test calls protected exporter members in process
 * through a subclass.
 */
using GenericUnits;
using Siemens.Engineering;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

namespace V16Exporter.Tests
{
    /// <summary>
    /// Exports Plant.ap16 once, as a user does: the built program under Mono, with the Openness
    /// stand-in that stubs/register-openness.sh registered.
    /// </summary>
    public class ExportFixture
    {
        public readonly string Project;
        public readonly string Output;
        public readonly int ExitCode;
        public readonly string Log;
        public readonly XElement Index;

        public ExportFixture()
        {
            string root = ExporterTests.NewFolder();
            // The project sits in a folder of its own because the archive zips the project file's
            // folder under that folder's name, and the archive test expects exactly
            // Plant/Plant.ap16.
            Project = Path.Combine(root, "Plant", "Plant.ap16");
            Directory.CreateDirectory(Path.GetDirectoryName(Project));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plant.ap16"), Project);
            Output = Path.Combine(root, "out");
            // A null registry keeps Mono's default registry.
            Log = ExporterTests.Run(out ExitCode, null, Project, Output);
            // The index is loaded here, so a run that writes no index.xml makes the fixture, and
            // with it every test of the class, fail.
            Index = XElement.Load(Path.Combine(Output, "index.xml"));
        }
    }

    public class ExporterTests : IClassFixture<ExportFixture>
    {
        private readonly ExportFixture Export;

        public ExporterTests(ExportFixture export)
        {
            Export = export;
        }

        internal static string NewFolder()
        {
            // Each call gives a new randomly named folder under the temporary path, and these
            // folders are not removed afterwards.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        /// <summary>
        /// Runs V16Exporter.exe under Mono, with Mono's registry at registry where it is not null, and
        /// returns what it printed.
        /// </summary>
        internal static string Run(out int exitCode, string registry, params string[] args)
        {
            // Each argument is wrapped in double quotes so that a path with spaces stays one
            // argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "V16Exporter.exe") }.Concat(args).Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            if (registry != null)
            {
                // MONO_REGISTRY_PATH makes Mono's registry emulation read its keys from this
                // folder instead of the default one.
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            }
            using (Process process = Process.Start(start))
            {
                // Standard output is read to its end before standard error, so the text is all of
                // stdout followed by all of stderr. The StartsWith checks on "Error:" therefore
                // also require that nothing went to stdout.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        /// <summary>
        /// The index entry at path under the device, as "attribute=value" pairs.
        /// </summary>
        private string Entry(string device, string path)
        {
            // The path is relative to the Device element, and "self::*" selects the device itself.
            // When nothing matches, entry is null and the test fails with an exception.
            XElement entry = Export.Index.XPathSelectElement("Device[@Name='" + device + "']/" + path);
            // Pairs follow attribute order, and attributes left out as null do not appear, so an
            // entry without SCLFile proves that no source file was indexed.
            return string.Join(" ", entry.Attributes().Select(a => a.Name + "=" + a.Value));
        }

        private string ExportedFile(string device, string name)
        {
            return Path.Combine(Export.Output, device, name);
        }

        [Fact]
        public void StartExportsTheProjectAndReportsWhatEndsARun()
        {
            Assert.Equal(0, Export.ExitCode);
            Assert.Equal("Plant", (string)Export.Index.Attribute("Name"));

            int exitCode;
            // With only one argument, the program prints usage, headed by the assembly's friendly
            // name, and sets exit code 1.
            Assert.StartsWith("Usage: V16Exporter.exe <project file> <output folder>", Run(out exitCode, null, Export.Project));
            Assert.Equal(1, exitCode);

            // A key without the Siemens.Engineering value makes the setup check throw: reported, no crash.
            string registry = NewFolder();
            // The folder layout under the registry root stands for the key path, and the empty
            // values.xml makes the key exist without any value.
            string key = Directory.CreateDirectory(Path.Combine(registry, "LocalMachine/software/siemens/automation/openness/16.0/publicapi/14.0.1.0")).FullName;
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values></values>");
            string output = Run(out exitCode, registry, Export.Project, NewFolder());
            Assert.StartsWith("Error: NullReferenceException", output);
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void WithoutOpennessInTheRegistryNothingIsExported()
        {
            int exitCode;
            string output = Path.Combine(NewFolder(), "out");
            // An empty registry folder has no Openness key, so the setup check reports that the
            // tool is missing.
            Assert.Contains("Fatal error: Siemens' Openness V16 is not installed", Run(out exitCode, NewFolder(), Export.Project, output));
            Assert.Equal(1, exitCode);
            // The setup check comes before any directory is created, so the output folder must not
            // exist.
            Assert.False(Directory.Exists(output));
        }

        [Fact]
        public void ResolverLoadsTheAssemblyThatTheRegistryNames()
        {
            // The resolver is a private static method of Program, found by name.
            MethodInfo resolver = typeof(Program).GetMethod("OpennessV16Resolver", BindingFlags.NonPublic | BindingFlags.Static);
            Assembly loaded = (Assembly)resolver.Invoke(null, new object[] { null, new ResolveEventArgs("Siemens.Engineering, Version=16.0.0.0") });
            // Mono hands back the stand-in already loaded beside the tests, whose name it has.
            Assert.Equal("Siemens.Engineering", loaded.GetName().Name);
            Assert.Null(resolver.Invoke(null, new object[] { null, new ResolveEventArgs("Siemens.Engineering") }));
        }

        [Fact]
        public void AProjectThatCannotBeOpenedIsAFatalError()
        {
            string folder = NewFolder();
            int exitCode;
            string output = Run(out exitCode, null, Path.Combine(folder, "Missing.ap16"), Path.Combine(folder, "out"));
            Assert.Contains("Openness tells: Could not find file", output);
            Assert.Contains("Fatal error: The project " + Path.Combine(folder, "Missing.ap16") + " could not be opened", output);
            Assert.Equal(1, exitCode);
            // Export returns before the device loop, so no output folder is created.
            Assert.False(Directory.Exists(Path.Combine(folder, "out")));
        }

        [Fact]
        public void EveryPlcIsListedOnceInWalkOrderWithAFolderOfItsOwn()
        {
            // Devices appear in the order the walk found them, PLC_2 first. The folder listing is
            // sorted ordinally because GetFileSystemEntries gives no fixed order.
            Assert.Equal(new[] { "PLC_2", "PLC_1" }, Export.Index.Elements("Device").Select(d => (string)d.Attribute("Name")));
            Assert.Equal(new[] { "PLC_1", "PLC_2", "index.xml" }, Directory.GetFileSystemEntries(Export.Output).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // The entry has no Subtype attribute because a null subtype is left out.
            Assert.Equal("Name=PLC_1 CPUType=ControllerUnknown", Entry("PLC_1", "self::*"));
        }

        [Fact]
        public void TheIndexMirrorsTheFoldersOfEachPlc()
        {
            string[] folders = { "Program blocks", "Data", "PLC tags", "IO", "PLC data types", "Siemens ZAP16 Export", "Project translations" };
            // The descendant axis lists folders in document order: depth-first, each folder before
            // its sub-folders.
            Assert.Equal(folders, Export.Index.XPathSelectElements("Device[@Name='PLC_1']//Folder").Select(f => (string)f.Attribute("Name")));
        }

        [Fact]
        public void BlocksAreExportedWithTheirSourceAndAnInconsistentOneIsReported()
        {
            // A ladder block gets an XML file only, and no SCLFile attribute.
            Assert.Equal("Name=Main Type=OrganisationBlock Language=Ladder Protected=false XMLFile=Main.xml Exported=true", Entry("PLC_1", "Folder/Unit[@Name='Main']"));
            Assert.Equal("Name=Motor Type=FunctionBlock Language=SCL Protected=false XMLFile=Motor.xml SCLFile=Motor.scl Exported=true", Entry("PLC_1", "Folder/Unit[@Name='Motor']"));
            Assert.Equal("FUNCTION_BLOCK \"Motor\" END_FUNCTION_BLOCK", File.ReadAllText(ExportedFile("PLC_1", "Motor.scl")).Trim());
            // A protected SCL block is indexed as protected and gets no .scl file.
            Assert.Equal("Name=Secret Type=Function Language=SCL Protected=true XMLFile=Secret.xml Exported=true", Entry("PLC_1", "Folder/Unit[@Name='Secret']"));
            Assert.False(File.Exists(ExportedFile("PLC_1", "Secret.scl")));
            Assert.Equal("Name=Settings Type=DataBlock Language=DB Protected=false XMLFile=Settings.xml Exported=true", Entry("PLC_1", "Folder/Folder/Unit[@Name='Settings']"));

            // Draft keeps its XMLFile attribute yet is not exported and has no file. This shows
            // the hook returned false; after a throw, ExportUnit would have cleared the file
            // names.
            Assert.Equal("Name=Draft Type=Function Language=Ladder Protected=false XMLFile=Draft.xml Exported=false", Entry("PLC_1", "Folder/Unit[@Name='Draft']"));
            Assert.False(File.Exists(ExportedFile("PLC_1", "Draft.xml")));
            Assert.Contains("Inconsistent block Draft", Export.Log);
        }

        [Fact]
        public void TagTablesAndDataTypesAreExported()
        {
            Assert.Equal("Name=Inputs Type=Tags Language=JSON Protected=false XMLFile=Inputs.xml Exported=true", Entry("PLC_1", "Folder/Folder/Unit[@Name='Inputs']"));
            Assert.Equal("Inputs", (string)XElement.Load(ExportedFile("PLC_1", "Inputs.xml")).Attribute("Name"));
            Assert.Equal("Name=UDT_Secret Type=UDT Language=AwlDeclaration Protected=true XMLFile=UDT_Secret.xml Exported=true", Entry("PLC_1", "Folder/Unit[@Name='UDT_Secret']"));
            Assert.Equal("UDT_Secret", (string)XElement.Load(ExportedFile("PLC_1", "UDT_Secret.xml")).Attribute("Name"));
        }

        [Fact]
        public void ProjectTextsAreExportedPerLanguageAgainstTheReferenceLanguage()
        {
            Assert.Equal("Name=Reference texts English (United States) Type=DocumentationBlock Language=AwlSource Protected=false XMLFile=Translation_eng_To_eng.csv Exported=true", Entry("PLC_1", "Folder/Unit[@Name='Reference texts English (United States)']"));
            Assert.Equal("Name=Translation from English (United States) to German (Germany) Type=DocumentationBlock Language=AwlSource Protected=false XMLFile=Translation_eng_To_deu.csv Exported=true", Entry("PLC_1", "Folder/Unit[@Name='Translation from English (United States) to German (Germany)']"));
            // The expected file holds a header row with both culture names, then one line per
            // project text.
            Assert.Equal(new[] { "en-US, de-DE", "Motor start, Motorstart", "\"Stop, now\", Halt &quot;sofort&quot;" }, File.ReadAllLines(ExportedFile("PLC_1", "Translation_eng_To_deu.csv")));
        }

        [Fact]
        public void TheArchiveGoesToTheFirstPlcAndFailsForTheNext()
        {
            // PLC_2 is walked first, so its archive is written. PLC_1's later attempt throws
            // FileNotFoundException, and that entry is indexed with no file.
            Assert.Equal("Name=Siemens ZAP16 Type=DocumentationBlock Language=AwlSource Protected=false XMLFile=Plant.zap16 Exported=true", Entry("PLC_2", "Folder/Unit[@Name='Siemens ZAP16']"));
            using (ZipArchive archive = ZipFile.OpenRead(ExportedFile("PLC_2", "Plant.zap16")))
            {
                // The entry carries the Plant folder because the builder includes the base
                // directory.
                Assert.Equal(new[] { "Plant/Plant.ap16" }, archive.Entries.Select(e => e.FullName));
            }
            Assert.Equal("Name=Siemens ZAP16 Type=DocumentationBlock Language=AwlSource Protected=false Exported=false", Entry("PLC_1", "Folder/Unit[@Name='Siemens ZAP16']"));
            Assert.Contains("Error: FileNotFoundException", Export.Log);
        }

        [Fact]
        public void AUnitOfAnExistingFileNameGetsANumberedFile()
        {
            // A second block named Motor in a sub-folder finds Motor.xml already there, so
            // GetUniqFilePath gives Motor_1.xml. The language checks below show that each file
            // kept its own block.
            Assert.Equal("Name=Motor Type=FunctionBlock Language=FunctionBlockDiagram Protected=false XMLFile=Motor_1.xml Exported=true", Entry("PLC_1", "Folder/Folder/Unit[@Name='Motor']"));
            Assert.Equal("F_FBD", (string)XElement.Load(ExportedFile("PLC_1", "Motor_1.xml")).Attribute("Language"));
            Assert.Equal("SCL", (string)XElement.Load(ExportedFile("PLC_1", "Motor.xml")).Attribute("Language"));
        }

        /// <summary>
        /// Reaches the protected members of Exporter that handle a non-recoverable state.
        /// </summary>
        private class OpennessLost : Exporter
        {
            public Dictionary<string, object> UnitsAfter(Exception e)
            {
                // UnitsAfter passes the exception on first and only then enumerates a ZAP16Folder,
                // so the result shows the state that the exception left behind.
                AnalyzeLowLevelException(e, "Motor", false);
                return EnumerateExportablePOUImplementation(new ZAP16Folder());
            }
        }

        [Fact]
        public void AfterANonRecoverableStateNothingIsEnumeratedAnyMore()
        {
            OpennessLost exporter = new OpennessLost();
            // After a recoverable exception the folder still gives its single unit.
            Assert.Single(exporter.UnitsAfter(new InvalidOperationException("recoverable")));
            // After a NonRecoverableException the enumeration gives null, which ExportFolder
            // treats as a folder with no units.
            Assert.Null(exporter.UnitsAfter(new NonRecoverableException("lost")));
        }
    }
}
