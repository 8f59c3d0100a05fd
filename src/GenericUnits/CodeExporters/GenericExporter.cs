/*
 * Exports a project through abstract hooks that a subclass implements for one engineering tool.
 * Export checks that the tool is installed and opens the project. For each listed device it then
 * creates a folder named after the device and walks that device's folders recursively, adding
 * Device, Folder and Unit elements to an index built in memory. The shared DeviceFolder field is
 * set per device and read by ExportUnit and GetUniqFilePath, so both work only inside that device
 * loop. A failing folder or unit is printed and the walk goes on, and index.xml is saved only
 * after the project is closed.
 */
using GenericUnits.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace GenericUnits.CodeExporters
{
    /// <summary>
    /// Exports every device of a project, unit by unit, into one folder per device and writes
    /// index.xml, which mirrors the folders and units. The engineering tool is reached only through
    /// the ...Implementation methods.
    /// </summary>
    public abstract class GenericExporter
    {
        /// <summary>
        /// Set by Export before the device loop, so the hooks can read them during the walk.
        /// </summary>
        protected object ProjectInstance;
        protected string ProjectSourcePath;
        /// <summary>
        /// Folder of the device being exported, where GetUniqFilePath works.
        /// </summary>
        private string DeviceFolder;

        /// <summary>
        /// A null result means the tool is not installed, and Export stops before anything is
        /// created.
        /// </summary>
        protected abstract string GetOpennessSetupFolderImplementation();
        protected abstract object OpenProjectImplementation(string ProjectPath);
        protected abstract bool CloseProjectImplementation(object projectInstance);
        protected abstract string GetProjectNameImplementation(object projectInstance);
        protected abstract string[] ListDevicesImplementation(object projectInstance);
        /// <summary>
        /// The position is the index of the name in the array that ListDevicesImplementation
        /// returned.
        /// </summary>
        protected abstract object GetDeviceImplementation(string name, int position, object projectInstance);
        protected abstract string GetDeviceNameImplementation(object deviceInstance);
        protected abstract string GetDeviceSubtypeImplementation(object deviceInstance);
        protected abstract CPUType GetDeviceCPUTypeImplementation(object deviceInstance);
        /// <summary>
        /// Either enumerator may return null, which ExportFolder treats as an empty dictionary;
        /// folder keys become Folder names in the index.
        /// </summary>
        protected abstract Dictionary<string, object> EnumerateFoldersImplementation(object unknowKindParentFolder);
        protected abstract Dictionary<string, object> EnumerateExportablePOUImplementation(object unknowKindParentFolder);
        /// <summary>
        /// The out values fill the Unit element, and ExportUnit falls back to the dictionary key
        /// when POUName stays null.
        /// </summary>
        protected abstract bool ExportPOUImplementation(object POUEntity, object POUParent, string targetFolder, out string POUName, out UnitType POUType, out UnitLanguage POULangage, out bool POUProtected, out string POUXMLFile, out string POUSCLFile);

        /// <summary>
        /// Full path of fileName in the device folder, or of name_1, name_2... where that file exists.
        /// </summary>
        protected string GetUniqFilePath(string fileName)
        {
            string path = Path.Combine(DeviceFolder, fileName);
            // Only a path is chosen and no file is created, so the hook must write it before the
            // next call. With Motor.xml and Motor_1.xml present, "Motor.xml" gives Motor_2.xml.
            for (int i = 1; File.Exists(path); i++)
            {
                path = Path.Combine(DeviceFolder, Path.GetFileNameWithoutExtension(fileName) + "_" + i + Path.GetExtension(fileName));
            }
            return path;
        }

        /// <summary>
        /// Returns true when the project was opened and walked.
        /// </summary>
        public bool Export(string projectPath, string outputFolder)
        {
            // This check comes first, so no output folder is created when the tool is missing.
            if (GetOpennessSetupFolderImplementation() == null)
            {
                OutputFormatter.OutputFatalError("Siemens' Openness V16 is not installed on this machine");
                return false;
            }
            ProjectSourcePath = Path.GetFullPath(projectPath);
            ProjectInstance = OpenProjectImplementation(ProjectSourcePath);
            if (ProjectInstance == null)
            {
                OutputFormatter.OutputFatalError("The project " + ProjectSourcePath + " could not be opened");
                return false;
            }
            XElement index = new XElement("Project", new XAttribute("Name", GetProjectNameImplementation(ProjectInstance)));
            string[] devices = ListDevicesImplementation(ProjectInstance);
            for (int position = 0; position < devices.Length; position++)
            {
                object device = GetDeviceImplementation(devices[position], position, ProjectInstance);
                string name = GetDeviceNameImplementation(device);
                // A null subtype leaves out the Subtype attribute, through the Attribute helper
                // below.
                XElement node = new XElement("Device", new XAttribute("Name", name), Attribute("Subtype", GetDeviceSubtypeImplementation(device)), new XAttribute("CPUType", GetDeviceCPUTypeImplementation(device)));
                // Two devices of the same name share one folder, and GetUniqFilePath keeps their
                // files apart.
                DeviceFolder = Path.Combine(outputFolder, name);
                Directory.CreateDirectory(DeviceFolder);
                // Failures inside the walk are caught there, but an exception from the device
                // hooks above leaves Export and reaches the entry point.
                ExportFolder(device, node);
                index.Add(node);
            }
            CloseProjectImplementation(ProjectInstance);
            // This is needed when the project has no device, because only the loop creates the
            // folder otherwise.
            Directory.CreateDirectory(outputFolder);
            index.Save(Path.Combine(outputFolder, "index.xml"));
            return true;
        }

        /// <summary>
        /// Exports the units of a folder, then walks its sub-folders. An exception ends only the
        /// folder or unit that raised it.
        /// </summary>
        private void ExportFolder(object folder, XElement node)
        {
            // A throw here drops the rest of this folder but keeps the nodes already added; a
            // sub-folder's own failure is caught in its recursive call.
            try
            {
                foreach (KeyValuePair<string, object> unit in EnumerateExportablePOUImplementation(folder) ?? new Dictionary<string, object>())
                {
                    // Units are added before sub-folders, so in the index a folder's Unit elements
                    // come before its Folder elements.
                    node.Add(ExportUnit(unit.Key, unit.Value, folder));
                }
                foreach (KeyValuePair<string, object> subFolder in EnumerateFoldersImplementation(folder) ?? new Dictionary<string, object>())
                {
                    XElement subNode = new XElement("Folder", new XAttribute("Name", subFolder.Key));
                    node.Add(subNode);
                    ExportFolder(subFolder.Value, subNode);
                }
            }
            catch (Exception e)
            {
                OutputFormatter.OutputException(e);
            }
        }

        /// <summary>
        /// A unit that raised an exception is indexed as not exported and with no files.
        /// </summary>
        private XElement ExportUnit(string key, object unit, object folder)
        {
            string name = null;
            UnitType type = UnitType.Unknown;
            UnitLanguage language = UnitLanguage.Unknown;
            bool isProtected = false;
            string xmlFile = null;
            string sclFile = null;
            bool exported;
            try
            {
                exported = ExportPOUImplementation(unit, folder, DeviceFolder, out name, out type, out language, out isProtected, out xmlFile, out sclFile);
            }
            catch (Exception e)
            {
                OutputFormatter.OutputException(e);
                exported = false;
                // Out arguments write straight into these locals, so file names set before the
                // throw are dropped here, while the name, type, language and protection flag keep
                // whatever was set.
                xmlFile = null;
                sclFile = null;
            }
            return new XElement("Unit", new XAttribute("Name", name ?? key), new XAttribute("Type", type), new XAttribute("Language", language), new XAttribute("Protected", isProtected), Attribute("XMLFile", xmlFile), Attribute("SCLFile", sclFile), new XAttribute("Exported", exported));
        }

        private static XAttribute Attribute(string name, string value)
        {
            // XElement ignores null content, so a null value leaves the attribute out, as with
            // SCLFile for a block that has no source.
            return value == null ? null : new XAttribute(name, value);
        }
    }
}
