/*
 * Adapts a TIA Portal V16 project, opened through the Openness API, to the generic exporter's tree
 * of folders and POUs. OpenProjectImplementation first builds a ZAP16 archive into a temp file and
 * then opens the project in a headless portal. ListDevicesImplementation collects PLC software
 * into a list that GetDeviceImplementation indexes by position. Folder and POU enumeration turn
 * each Openness group type into name-keyed dictionaries and add two synthetic nodes under each
 * PLC, one for the ZAP16 file and one for project text translations. ExportPOUImplementation
 * writes each leaf to a file and reports its kind, language and protection, while a
 * non-recoverable Openness error sets a flag that makes later enumerate and export calls return
 * null or false.
 */
using System.Collections.Generic;
using System.IO;
using System;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW;
using Siemens.Engineering.HW;
using Siemens.Engineering;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using ExcelDataReader;
using System.Data;
using GenericUnits;
using GenericUnits.Utils;
using GenericUnits.CodeExporters;

namespace V16Exporter
{
    internal class Exporter : GenericExporter
    {
        /// <summary>
        /// Marker node with no state. It is listed under each PLC's folders, enumerated as the
        /// single POU "Siemens ZAP16", and exported by moving the file that
        /// OpenProjectImplementation built.
        /// </summary>
        protected class ZAP16Folder
        {
            public ZAP16Folder()
            {

            }
        }

        /// <summary>
        /// Synthetic folder under each PLC that wraps the project's language settings. Its POUs are
        /// one CulturalTranslationTable per active language.
        /// </summary>
        protected class TranslationTable
        {
            public LanguageSettings Lang;

            public TranslationTable(LanguageSettings Lang)
            {
                this.Lang = Lang;
            }
        }

        /// <summary>
        /// Leaf POU that pairs a target language with the reference language. When both are equal,
        /// export produces the reference texts instead of a translation.
        /// </summary>
        protected class CulturalTranslationTable
        {
            public Language Lang;
            public Language RefLang;

            public CulturalTranslationTable(Language Lang, Language RefLang)
            {
                this.Lang = Lang;
                this.RefLang = RefLang;
            }
        }

        /// <summary>
        /// Path of the ZAP16 file built at open time, or null when building failed. Exporting the
        /// ZAP16 POU moves the file away from this path.
        /// </summary>
        private string Zap16Location;
        private TiaPortal TiaInstance;
        /// <summary>
        /// Set once Openness throws NonRecoverableException. From then on, folder, POU and export
        /// calls return null or false without touching Openness.
        /// </summary>
        private bool DontProceed;

        public Exporter() : base()
        {
            TiaInstance = null;
            DontProceed = false;
            Zap16Location = null;
        }

        protected override string GetProjectNameImplementation(object projectInstance)
        {
            Project prj = projectInstance as Project;
            return prj.Name;
        }

        protected override string GetDeviceNameImplementation(object deviceInstance)
        {
            // Devices handed out by GetDeviceImplementation are PlcSoftware objects, not hardware
            // Device objects.
            PlcSoftware dev = deviceInstance as PlcSoftware;
            return dev.Name;
        }

        protected override string GetDeviceSubtypeImplementation(object deviceInstance)
        {
            return null;
        }

        protected override CPUType GetDeviceCPUTypeImplementation(object deviceInstance)
        {
            // The CPU model is not read, so every device reports ControllerUnknown.
            return CPUType.ControllerUnknown;
        }

        /// <summary>
        /// Sets DontProceed on a non-recoverable Openness error, and exceptionCause names the
        /// element in the message. With reraise true the exception propagates to the caller. With
        /// false it is only logged, which lets the export loop carry on with the next element.
        /// </summary>
        protected void AnalyzeLowLevelException(Exception e, string exceptionCause = null, bool reraise = true)
        {
            if (e is NonRecoverableException)
            {
                OutputFormatter.OutputFatalError("Siemens' Openness enters into a non-recoverable state, this prevents the exportation process from ending correctly. You can try removing the last element that was being exported from your project" + (string.IsNullOrEmpty(exceptionCause) ? "" : " (" + exceptionCause + ")") + " and run a new exportation process.");
                DontProceed = true;
            }
            if (reraise)
            {
                throw e;
            }
            else
            {
                OutputFormatter.OutputException(e);
            }
        }

        /// <summary>
        /// Maps a folder node to its child folders keyed by name. The first branch whose type test
        /// matches wins, and an unmatched type gives an empty dictionary. A duplicate child name
        /// makes Add throw ArgumentException, which EnumerateFoldersImplementation passes on
        /// through AnalyzeLowLevelException.
        /// </summary>
        protected Dictionary<string, object> UnsafelyEnumerateFoldersImplementation(object unknowKindParentFolder)
        {
            Dictionary<string, object> folders = new Dictionary<string, object>();
            if (unknowKindParentFolder is Device)
            {
                Device device = unknowKindParentFolder as Device;

                foreach (DeviceItem deviceItem in device.Items)
                {
                    folders.Add(deviceItem.Name, deviceItem);
                }
            }
            else if (unknowKindParentFolder is PlcSoftware)
            {
                PlcSoftware dev = unknowKindParentFolder as PlcSoftware;

                // A PLC node has these five children: the block, tag table and type root groups,
                // plus two synthetic nodes that have no Openness counterpart.
                folders.Add(dev.BlockGroup.Name, dev.BlockGroup);
                folders.Add(dev.TagTableGroup.Name, dev.TagTableGroup);
                folders.Add(dev.TypeGroup.Name, dev.TypeGroup);
                
                folders.Add("Siemens ZAP16 Export", new ZAP16Folder());
                // Translations are project-wide, so every PLC gets a node over the same project
                // LanguageSettings.
                folders.Add("Project translations", new TranslationTable((ProjectInstance as Project).LanguageSettings));
            }
            else if (unknowKindParentFolder is DeviceItem)
            {
                DeviceItem parentItem = unknowKindParentFolder as DeviceItem;

                foreach (DeviceItem deviceItem in parentItem.Items)
                {
                    folders.Add(deviceItem.Name, deviceItem);
                }
            }
            else if (unknowKindParentFolder is PlcBlockSystemGroup)
            {
                PlcBlockSystemGroup systemGroup = unknowKindParentFolder as PlcBlockSystemGroup;

                foreach (PlcBlockUserGroup group in systemGroup.Groups)
                {
                    folders.Add(group.Name, group);
                }
            }
            else if (unknowKindParentFolder is PlcBlockGroup)
            {
                PlcBlockGroup group = unknowKindParentFolder as PlcBlockGroup;

                // Sub-groups are listed only when the Groups collection is not read-only.
                // Otherwise the group contributes no sub-folders.
                if (!group.Groups.IsReadOnly)
                {
                    foreach (PlcBlockUserGroup subGroup in group.Groups)
                    {
                        folders.Add(subGroup.Name, subGroup);
                    }
                }
            }
            else if (unknowKindParentFolder is PlcSystemBlockGroup)
            {
                PlcSystemBlockGroup systemGroup = unknowKindParentFolder as PlcSystemBlockGroup;

                foreach (PlcSystemBlockGroup group in systemGroup.Groups)
                {
                    folders.Add(group.Name, group);
                }
            }
            else if (unknowKindParentFolder is PlcTagTableGroup)
            {
                PlcTagTableGroup group = unknowKindParentFolder as PlcTagTableGroup;

                if (!group.Groups.IsReadOnly)
                {
                    foreach (PlcTagTableUserGroup subGroup in group.Groups)
                    {
                        folders.Add(subGroup.Name, subGroup);
                    }
                }
            }
            else if (unknowKindParentFolder is PlcTagTableSystemGroup)
            {
                PlcTagTableSystemGroup systemGroup = unknowKindParentFolder as PlcTagTableSystemGroup;

                foreach (PlcTagTableGroup group in systemGroup.Groups)
                {
                    folders.Add(group.Name, group);
                }
            }
            else if (unknowKindParentFolder is PlcTypeGroup)
            {
                PlcTypeGroup group = unknowKindParentFolder as PlcTypeGroup;

                if (!group.Groups.IsReadOnly)
                {
                    foreach (PlcTypeUserGroup subGroup in group.Groups)
                    {
                        folders.Add(subGroup.Name, subGroup);
                    }
                }
            }
            else if (unknowKindParentFolder is PlcTypeSystemGroup)
            {
                PlcTypeSystemGroup systemGroup = unknowKindParentFolder as PlcTypeSystemGroup;

                foreach (PlcTypeGroup group in systemGroup.Groups)
                {
                    folders.Add(group.Name, group);
                }
            }
            return folders;

        }

        /// <summary>
        /// Guards the enumeration. It returns null after a non-recoverable error; otherwise any
        /// exception is logged in AnalyzeLowLevelException and rethrown.
        /// </summary>
        protected override Dictionary<string, object> EnumerateFoldersImplementation(object unknowKindParentFolder)
        {
            if (DontProceed)
            {
                return null;
            }
            try
            {
                return UnsafelyEnumerateFoldersImplementation(unknowKindParentFolder);
            }
            catch (Exception e)
            {
                AnalyzeLowLevelException(e);
            }
            return null;
        }

        /// <summary>
        /// Lists the leaf POUs of a folder node keyed by name, with the same first-match order and
        /// duplicate-key behaviour as the folder enumeration. Nodes with no branch, such as Device
        /// or DeviceItem, yield an empty dictionary.
        /// </summary>
        private Dictionary<string, object> UnsafelyEnumerateExportablePOUImplementation(object unknowKindParentFolder)
        {
            Dictionary<string, object> pous = new Dictionary<string, object>();
            if (unknowKindParentFolder is ZAP16Folder)
            {
                // The marker node is itself its only POU, so ExportPOUImplementation receives the
                // ZAP16Folder object.
                pous.Add("Siemens ZAP16", unknowKindParentFolder);
            }
            else if (unknowKindParentFolder is PlcBlockSystemGroup)
            {
                PlcBlockSystemGroup systemGroup = unknowKindParentFolder as PlcBlockSystemGroup;

                foreach (PlcBlock unit in systemGroup.Blocks)
                {
                    pous.Add(unit.Name, unit);
                }
            }
            else if (unknowKindParentFolder is PlcBlockGroup)
            {
                PlcBlockGroup folder = unknowKindParentFolder as PlcBlockGroup;

                foreach (PlcBlock unit in folder.Blocks)
                {
                    pous.Add(unit.Name, unit);
                }
            }
            else if (unknowKindParentFolder is PlcSystemBlockGroup)
            {
                PlcSystemBlockGroup folder = unknowKindParentFolder as PlcSystemBlockGroup;

                foreach (PlcBlock unit in folder.Blocks)
                {
                    pous.Add(unit.Name, unit);
                }
            }
            else if (unknowKindParentFolder is PlcTagTableGroup)
            {
                PlcTagTableGroup group = unknowKindParentFolder as PlcTagTableGroup;

                foreach (PlcTagTable table in group.TagTables)
                {
                    pous.Add(table.Name, table);
                }
            }
            else if (unknowKindParentFolder is PlcTagTableSystemGroup)
            {
                PlcTagTableSystemGroup folder = unknowKindParentFolder as PlcTagTableSystemGroup;

                foreach (PlcTagTable table in folder.TagTables)
                {
                    pous.Add(table.Name, table);
                }
            }
            else if (unknowKindParentFolder is PlcTypeGroup)
            {
                PlcTypeGroup group = unknowKindParentFolder as PlcTypeGroup;

                foreach (PlcType type in group.Types)
                {
                    pous.Add(type.Name, type);
                }
            }
            else if (unknowKindParentFolder is PlcTypeSystemGroup)
            {
                PlcTypeSystemGroup folder = unknowKindParentFolder as PlcTypeSystemGroup;

                foreach (PlcType type in folder.Types)
                {
                    pous.Add(type.Name, type);
                }
            }
            else if (unknowKindParentFolder is TranslationTable)
            {
                TranslationTable table = unknowKindParentFolder as TranslationTable;
                LanguageSettings langsettings = table.Lang;
                // The reference language is the editing language, falling back to the project
                // reference language and then to the first active language.
                Language reflang = langsettings.EditingLanguage;
                if (reflang == null)
                {
                    reflang = langsettings.ReferenceLanguage;
                }
                foreach (Language lang in langsettings.ActiveLanguages)
                {
                    if (reflang == null)
                    {
                        reflang = lang;
                    }
                    // Every active language becomes a POU, including the reference one, which gets
                    // the suffix. For cultures en-US (reference) and de-DE, the keys are "English
                    // (United States) (Reference language)" and "German (Germany)".
                    if (!lang.Equals(reflang))
                    {
                        pous.Add(lang.Culture.EnglishName, new CulturalTranslationTable(lang, reflang));
                    }
                    else
                    {
                        pous.Add(lang.Culture.EnglishName + " (Reference language)", new CulturalTranslationTable(lang, reflang));
                    }
                }
            }
            return pous;
        }

        /// <summary>
        /// Same guard as the folder enumeration: null after a non-recoverable error, otherwise
        /// logged and rethrown on failure.
        /// </summary>
        protected override Dictionary<string, object> EnumerateExportablePOUImplementation(object unknowKindParentFolder)
        {
            if (DontProceed)
            {
                return null;
            }
            try
            {
                return UnsafelyEnumerateExportablePOUImplementation(unknowKindParentFolder);
            }
            catch (Exception e)
            {
                AnalyzeLowLevelException(e);
            }
            return null;
        }

        /// <summary>
        /// Collapses Openness programming languages into the generic UnitLanguage set. All data
        /// block variants map to DB, and the safety and IEC variants of FBD, LAD and STL map to
        /// their base language. F_CALL maps to Undefined, and anything unlisted maps to Unknown.
        /// </summary>
        private UnitLanguage GetStandardLanguage(ProgrammingLanguage language)
        {
            switch (language)
            {
                case ProgrammingLanguage.CFC:
                    return UnitLanguage.CFC;
                case ProgrammingLanguage.DB:
                case ProgrammingLanguage.SDB:
                case ProgrammingLanguage.F_DB:
                case ProgrammingLanguage.CPU_DB:
                case ProgrammingLanguage.Motion_DB:
                    return UnitLanguage.DB;
                case ProgrammingLanguage.SCL:
                    return UnitLanguage.SCL;
                case ProgrammingLanguage.F_CALL:
                    return UnitLanguage.Undefined;
                case ProgrammingLanguage.STL:
                case ProgrammingLanguage.F_STL:
                    return UnitLanguage.STL;
                case ProgrammingLanguage.Undef:
                    return UnitLanguage.Unknown;
                case ProgrammingLanguage.FBD:
                case ProgrammingLanguage.F_FBD:
                case ProgrammingLanguage.FBD_IEC:
                case ProgrammingLanguage.F_FBD_LIB:
                    return UnitLanguage.FunctionBlockDiagram;
                case ProgrammingLanguage.LAD:
                case ProgrammingLanguage.F_LAD:
                case ProgrammingLanguage.LAD_IEC:
                case ProgrammingLanguage.F_LAD_LIB:
                    return UnitLanguage.Ladder;
                case ProgrammingLanguage.CEM:
                    return UnitLanguage.CEM;
                case ProgrammingLanguage.ProDiag_OB:
                    return UnitLanguage.ProDiagOB;
                case ProgrammingLanguage.GRAPH:
                    return UnitLanguage.Graph;
                case ProgrammingLanguage.ProDiag:
                    return UnitLanguage.ProDiag;
                default:
                    return UnitLanguage.Unknown;
            }
        }

        /// <summary>
        /// Classifies a block by its Openness subtype. Instance and global DBs both become
        /// DataBlock, and any other block subtype becomes Unknown.
        /// </summary>
        private UnitType GetStandardBlockType(PlcBlock block)
        {
            if (block is OB)
            {
                return UnitType.OrganisationBlock;
            }
            else if (block is FB)
            {
                return UnitType.FunctionBlock;
            }
            else if (block is FC)
            {
                return UnitType.Function;
            }
            else if (block is InstanceDB || block is GlobalDB)
            {
                return UnitType.DataBlock;
            }
            else
            {
                return UnitType.Unknown;
            }
        }

        /// <summary>
        /// Converts the first worksheet of an xlsx workbook to a CSV-like text file. Each row
        /// becomes one line, with fields joined by a comma plus a space.
        /// </summary>
        private void XLSXToCSV(string sourceXLSX, string targetCSV)
        {
            using (FileStream stream = File.OpenRead(sourceXLSX))
            {
                using (IExcelDataReader excelReader = ExcelReaderFactory.CreateOpenXmlReader(stream))
                {
                    DataTable worksheet = excelReader.AsDataSet().Tables[0];
                    using (FileStream outputStream = File.OpenWrite(targetCSV))
                    {
                        using (StreamWriter writer = new StreamWriter(outputStream))
                        {
                            foreach (DataRow row in worksheet.Rows)
                            {
                                for (int j = 0; j < worksheet.Columns.Count; j++)
                                {
                                    var str = row[j].ToString();
                                    if (j != 0)
                                    {
                                        writer.Write(", ");
                                    }
                                    // Double quotes become &quot; so that the quotes added next
                                    // are the only ones in a field; a field holding a comma or
                                    // line break is then wrapped. Example: a cell a,"b" is written
                                    // as "a,&quot;b&quot;".
                                    str = str.Replace("\"", "&quot;");
                                    str = str.Contains(",") || str.Contains("\n") || str.Contains("\r") ? "\"" + str + "\"" : str;
                                    writer.Write(str);
                                }
                                writer.WriteLine();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Exports one POU returned by the POU enumeration and fills the out values the generic
        /// exporter records; output file names are returned without their folder. Returns false for
        /// an unhandled entity type, a missing ZAP16 file or a failed Openness export. A block's
        /// name, kind and file name are still filled in when its export fails.
        /// </summary>
        protected override bool ExportPOUImplementation(object POUEntity, object POUParent, string targetFolder, out string POUName, out UnitType POUType, out UnitLanguage POULangage, out bool POUProtected, out string POUXMLFile, out string POUSCLFile)
        {
            // Out values start as unknown or null, so every early false return leaves them
            // defined.
            POUName = null;
            POUType = UnitType.Unknown;
            POULangage = UnitLanguage.Unknown;
            POUProtected = false;
            POUSCLFile = null;
            POUXMLFile = null;
            if (DontProceed)
            {
                return false;
            }
            bool success = true;
            if (POUEntity is ZAP16Folder)
            {
                // Export needs the file built at open time; without one, the POU reports failure.
                if (!string.IsNullOrEmpty(Zap16Location))
                {
                    POUName = "Siemens ZAP16";
                    POUType = UnitType.DocumentationBlock;
                    POULangage = UnitLanguage.AwlSource;
                    POUProtected = false;
                    // The archive is named after the project source file: a ProjectSourcePath
                    // ending in Plant.ap16 gives the requested name Plant.zap16.
                    POUXMLFile = GetUniqFilePath(Path.GetFileNameWithoutExtension(ProjectSourcePath) + ".zap16");
                    // The built file is moved, not copied, so the temp file no longer exists
                    // afterwards.
                    File.Move(Zap16Location, POUXMLFile);
                    POUXMLFile = Path.GetFileName(POUXMLFile);
                }
                else
                {
                    success = false;
                }
            }
            else if (POUEntity is CulturalTranslationTable)
            {
                CulturalTranslationTable table = POUEntity as CulturalTranslationTable;
                if (table.RefLang.Equals(table.Lang))
                {
                    // Equal languages mean this is the reference-language entry, so its name
                    // describes source texts rather than a translation.
                    POUName = "Reference texts " + table.RefLang.Culture.EnglishName;
                }
                else
                {
                    POUName = "Translation from " + table.RefLang.Culture.EnglishName + " to " + table.Lang.Culture.EnglishName;
                }
                POUType = UnitType.DocumentationBlock;
                POULangage = UnitLanguage.AwlSource;
                POUProtected = false;
                // The extension string ".xlsx" is passed to Openness as is and is also what
                // Replace looks for below; both have to change together.
                string workbookPath = GetUniqFilePath("Translation_" + table.RefLang.Culture.ThreeLetterISOLanguageName + "_To_" + table.Lang.Culture.ThreeLetterISOLanguageName + ".xlsx");
                // For an English reference and a French target, the requested name is
                // Translation_eng_To_fra.xlsx, and the CSV path is the same path with .csv.
                string csvPath = workbookPath.Replace(".xlsx", ".csv");
                (ProjectInstance as Project).ExportProjectTexts(new FileInfo(workbookPath), table.RefLang.Culture, table.Lang.Culture);
                // ExportProjectTexts writes the workbook first, so the conversion reads a complete
                // file. Only the CSV name is reported as the POU file, and the workbook stays on
                // disk.
                XLSXToCSV(workbookPath, csvPath);
                POUXMLFile = Path.GetFileName(csvPath);
            }
            else if (POUEntity is PlcBlock)
            {
                PlcBlock unit = POUEntity as PlcBlock;

                // The file name derives from the block name. The XML export and the SCL source
                // below each get their own path from GetUniqFilePath.
                string tosave = GetUniqFilePath(unit.Name + ".xml");

                POUName = unit.Name;
                POUType = GetStandardBlockType(unit);
                POULangage = GetStandardLanguage(unit.ProgrammingLanguage);
                POUXMLFile = Path.GetFileName(tosave);
                POUProtected = unit.IsKnowHowProtected;
                try
                {
                    // Failures are logged without rethrowing, even non-recoverable ones; those
                    // also set DontProceed, so later calls stop.
                    unit.Export(new FileInfo(tosave), ExportOptions.WithDefaults);
                }
                catch (Exception e)
                {
                    AnalyzeLowLevelException(e, POUName, false);
                    success = false;
                }

                // SCL source is generated only after a successful XML export and only for
                // unprotected SCL blocks. Other blocks keep POUSCLFile null.
                if (success && unit.ProgrammingLanguage == ProgrammingLanguage.SCL && !unit.IsKnowHowProtected)
                {
                    string sclpth = GetUniqFilePath(unit.Name + ".scl");
                    // GenerateSource is reached through the PLC software's external source group.
                    // The walk therefore climbs Parent links from the block until it reaches a
                    // PlcSoftware or runs out of parents.
                    IEngineeringObject ancestor = unit;
                    while (ancestor != null && !(ancestor is PlcSoftware))
                    {
                        ancestor = ancestor.Parent as IEngineeringObject;
                    }
                    if (ancestor != null)
                    {
                        PlcExternalSourceSystemGroup source = (ancestor as PlcSoftware).ExternalSourceGroup;
                        source.GenerateSource(new PlcBlock[] { unit }, new FileInfo(sclpth));
                        POUSCLFile = Path.GetFileName(sclpth);
                    }
                    else
                    {
                        // Without a PlcSoftware ancestor no source is written and POUSCLFile stays
                        // null, but the POU still counts as exported.
                        OutputFormatter.OutputInformation("Failed to retrieve the exporter for block " + unit.Name);
                    }
                }
            }
            else if ((POUEntity is PlcTagTable) || (POUEntity is PlcType))
            {
                // Tag tables and types share one path: Name is read through GetAttribute, and
                // Export is called through Invoke with its arguments matched by parameter type.
                IEngineeringObject unit = POUEntity as IEngineeringObject;
                POUName = unit.GetAttribute("Name") as string;
                string tosave = GetUniqFilePath(POUName + ".xml");
                // Tag tables are reported as Tags in JSON, and types as UDT declarations. Only
                // types can be know-how protected, so tag tables always report unprotected.
                POUType = unit is PlcTagTable ? UnitType.Tags : UnitType.UDT;
                POULangage = unit is PlcTagTable ? UnitLanguage.JSON : UnitLanguage.AwlDeclaration;
                POUXMLFile = Path.GetFileName(tosave);
                POUProtected = !(unit is PlcTagTable) && (unit as PlcType).IsKnowHowProtected;

                Dictionary<Type, object> parameters = new Dictionary<Type, object>();
                parameters.Add(typeof(FileInfo), new FileInfo(tosave));
                parameters.Add(typeof(ExportOptions), ExportOptions.WithDefaults);
                try
                {
                    unit.Invoke("Export", parameters);
                }
                catch (Exception e)
                {
                    AnalyzeLowLevelException(e, POUName, false);
                    success = false;
                }
            }
            else
            {
                // Any other entity type is not exportable and reports failure with the default out
                // values.
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Builds the ZAP16 archive from ProjectSourcePath into a fresh temp file before Openness
        /// opens ProjectPath. A build failure is only logged and clears Zap16Location, so the ZAP16
        /// POU later exports as failed while the rest proceeds.
        /// </summary>
        protected override object OpenProjectImplementation(string ProjectPath)
        {
            try
            {
                Zap16Location = Path.GetTempFileName();
                ZAP16Builder zapbuilder = new ZAP16Builder(ProjectSourcePath);
                zapbuilder.Build(Zap16Location);
            }
            catch (Exception e)
            {
                OutputFormatter.OutputException(e);
                Zap16Location = null;
            }
            // Starts a headless Openness instance; CloseProjectImplementation disposes it, or the catch
            // below when the project can't be opened.
            TiaInstance = new TiaPortal(TiaPortalMode.WithoutUserInterface);
            try
            {
                // The opened Project becomes the projectInstance passed to the other methods; a
                // null return signals that opening failed.
                return TiaInstance.Projects.Open(new FileInfo(ProjectPath));
            }
            catch (Exception e)
            {
                OutputFormatter.OutputInformation("Openness tells: " + e.Message);
                // The Openness error text is matched case-insensitively to add a specific hint for
                // an old project format, a locked file or missing Openness group membership. Other
                // errors get only the raw message.
                if (e.Message.ToLower().Contains("must be upgraded"))
                    OutputFormatter.OutputFatalError("Your project is not saved in the TIA Portal V14 SP1 format, Openness requires you to update the project before export");
                else if (e.Message.ToLower().Contains("file locked"))
                    OutputFormatter.OutputFatalError("Your project is already open in another application, please close it before export");
                else if (e.Message.ToLower().Contains("is not member of"))
                    OutputFormatter.OutputFatalError("Your account is not part of the Openness users group, please add it and reboot in order to be able to run Openness");
                TiaInstance.Dispose();
                TiaInstance = null;
            }
            return null;
        }

        /// <summary>
        /// Closes the project, then disposes the portal and clears it. Any exception from either
        /// step yields false.
        /// </summary>
        protected override bool CloseProjectImplementation(object projectInstance)
        {
            try
            {
                (projectInstance as Project).Close();
                TiaInstance.Dispose();
                TiaInstance = null;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Collects PlcSoftware from the devices directly in a project or group and appends it to
        /// RealDevices, which the caller must have created. Projects and user groups recurse into
        /// their subgroups, while any other DeviceGroup contributes only its own devices.
        /// </summary>
        private void ListExportableDevices(object container)
        {
            DeviceComposition deviceComposition = null;
            if (container is Project)
            {
                Project prj = container as Project;
                deviceComposition = prj.Devices;
                foreach (DeviceGroup deviceGroup in prj.DeviceGroups)
                {
                    ListExportableDevices(deviceGroup);
                }
            }
            else if (container is DeviceUserGroup)
            {
                DeviceUserGroup userGroup = container as DeviceUserGroup;
                deviceComposition = userGroup.Devices;
                foreach (DeviceGroup deviceGroup in userGroup.Groups)
                {
                    ListExportableDevices(deviceGroup);
                }
            }
            else if (container is DeviceGroup)
            {
                DeviceGroup group = container as DeviceGroup;
                deviceComposition = group.Devices;
            }
            if (deviceComposition != null)
            {
                foreach (Device device in deviceComposition)
                {
                    // Only the device's direct DeviceItems are checked. An item exposes software
                    // through the SoftwareContainer service, and only PLC software is kept.
                    foreach (DeviceItem item in device.DeviceItems)
                    {
                        SoftwareContainer softwareContainer = item.GetService<SoftwareContainer>();
                        if (softwareContainer != null)
                        {
                            if (softwareContainer.Software is PlcSoftware)
                            {
                                RealDevices.Add(softwareContainer.Software as PlcSoftware);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Filled by ListDevicesImplementation; its order defines the positions that
        /// GetDeviceImplementation indexes.
        /// </summary>
        private List<PlcSoftware> RealDevices;

        protected override string[] ListDevicesImplementation(object projectInstance)
        {
            // The list is rebuilt on each call, so positions refer to the latest listing.
            RealDevices = new List<PlcSoftware>();
            ListExportableDevices(projectInstance);
            string[] devices = new string[RealDevices.Count];
            for (int i = 0; i < RealDevices.Count; i++)
            {
                devices[i] = RealDevices[i].Name;
            }
            return devices;
        }

        protected override object GetDeviceImplementation(string name, int position, object projectInstance)
        {
            // The name is not consulted. Position must index the array from the last
            // ListDevicesImplementation call, which shares RealDevices' order: for names
            // {"PLC_1","PLC_2"}, position 1 returns the PLC_2 software.
            return RealDevices[position];
        }

        /// <summary>
        /// Locates the Openness install from the V16 public API registry key. The value
        /// Siemens.Engineering holds the assembly path, and its directory is returned; the result
        /// is null when the key is absent.
        /// </summary>
        public static string GetOpennessSetupFolder()
        {
            using (Microsoft.Win32.RegistryKey hk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Siemens\Automation\Openness\16.0\PublicAPI\14.0.1.0"))
            {
                if (hk == null)
                    return null;
                return Path.GetDirectoryName(hk.GetValue("Siemens.Engineering").ToString());
            }
        }

        protected override string GetOpennessSetupFolderImplementation()
        {
            return GetOpennessSetupFolder();
        }
    }
}
