// Stand-in for Siemens' Openness V16 (Siemens.Engineering), part of TIA Portal, a host program that
// is not on these machines: it reads the project from the .ap16 file, an XML document, and offers only
// the types and members that V16Exporter uses.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Siemens.Engineering.HW;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Siemens.Engineering
{
    public interface IEngineeringObject
    {
        IEngineeringObject Parent { get; }
        object GetAttribute(string name);
        object Invoke(string name, Dictionary<Type, object> parameters);
    }

    public interface IEngineeringServiceProvider
    {
        T GetService<T>() where T : class;
    }

    public enum TiaPortalMode
    {
        WithUserInterface,
        WithoutUserInterface
    }

    public enum ExportOptions
    {
        None,
        WithDefaults
    }

    public class NonRecoverableException : Exception
    {
        public NonRecoverableException(string message) : base(message)
        {
        }
    }

    public class Composition<T> : List<T>
    {
        internal Composition(IEnumerable<T> items) : base(items)
        {
        }

        public bool IsReadOnly
        {
            get { return false; }
        }
    }

    /// <summary>
    /// An object of the project, read from its element of the project file.
    /// </summary>
    public abstract class EngineeringObject : IEngineeringObject
    {
        internal readonly XElement Element;

        internal EngineeringObject(XElement element, IEngineeringObject parent)
        {
            Element = element;
            Parent = parent;
        }

        public IEngineeringObject Parent { get; }

        public string Name
        {
            get { return (string)Element.Attribute("Name"); }
        }

        /// <summary>
        /// The object's property of that name.
        /// </summary>
        public object GetAttribute(string name)
        {
            return GetType().GetProperty(name).GetValue(this);
        }

        /// <summary>
        /// The object's method of that name, each argument picked by its parameter type.
        /// </summary>
        public object Invoke(string name, Dictionary<Type, object> parameters)
        {
            MethodInfo method = GetType().GetMethod(name);
            try
            {
                return method.Invoke(this, method.GetParameters().Select(p => parameters[p.ParameterType]).ToArray());
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        internal bool IsSet(string attribute)
        {
            return (bool?)Element.Attribute(attribute) == true;
        }

        internal Composition<T> Children<T>(string elementName, Func<XElement, T> create)
        {
            return new Composition<T>(Element.Elements(elementName).Select(create));
        }

        /// <summary>
        /// Writes the object's element as an XML file.
        /// </summary>
        internal void WriteElement(FileInfo path)
        {
            Element.Save(path.FullName);
        }
    }

    public class TiaPortal : IDisposable
    {
        public TiaPortal(TiaPortalMode mode)
        {
            Projects = new ProjectComposition();
        }

        public ProjectComposition Projects { get; }

        public void Dispose()
        {
            foreach (Project project in Projects.ToList())
            {
                project.Close();
            }
        }
    }

    /// <summary>
    /// The projects open in a TiaPortal.
    /// </summary>
    public class ProjectComposition : Composition<Project>
    {
        internal ProjectComposition() : base(new Project[0])
        {
        }

        /// <summary>
        /// Throws with the reason in the message where the file is missing or not a project.
        /// </summary>
        public Project Open(FileInfo path)
        {
            Project project = new Project(XDocument.Load(path.FullName).Root, this);
            Add(project);
            return project;
        }
    }

    public class Project : EngineeringObject
    {
        private readonly ProjectComposition Owner;

        internal Project(XElement element, ProjectComposition owner) : base(element, null)
        {
            Owner = owner;
            Devices = new DeviceComposition(element, this);
            DeviceGroups = Children("DeviceGroup", e => new DeviceUserGroup(e, this));
            LanguageSettings = new LanguageSettings(element.Element("Languages"));
        }

        public DeviceComposition Devices { get; }
        public Composition<DeviceUserGroup> DeviceGroups { get; }
        public LanguageSettings LanguageSettings { get; }

        public void Close()
        {
            Owner.Remove(this);
        }

        /// <summary>
        /// Writes an .xlsx workbook, whatever the file's extension: a row with the two culture names,
        /// then a row per project text with its source and target text.
        /// </summary>
        public void ExportProjectTexts(FileInfo path, CultureInfo sourceLanguage, CultureInfo targetLanguage)
        {
            SheetData data = new SheetData(TextRow(1, sourceLanguage.Name, targetLanguage.Name));
            uint index = 1;
            foreach (XElement text in Element.Elements("Text"))
            {
                data.Append(TextRow(++index, (string)text.Attribute(sourceLanguage.Name), (string)text.Attribute(targetLanguage.Name)));
            }
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(path.FullName, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbook = document.AddWorkbookPart();
                WorksheetPart worksheet = workbook.AddNewPart<WorksheetPart>();
                worksheet.Worksheet = new Worksheet(data);
                workbook.Workbook = new Workbook(new Sheets(new Sheet { Id = workbook.GetIdOfPart(worksheet), SheetId = 1, Name = "Texts" }));
            }
        }

        private static Row TextRow(uint index, string source, string target)
        {
            return new Row(TextCell("A" + index, source), TextCell("B" + index, target)) { RowIndex = index };
        }

        private static Cell TextCell(string reference, string text)
        {
            return new Cell(new InlineString(new Text(text ?? ""))) { CellReference = reference, DataType = CellValues.InlineString };
        }
    }

    public class LanguageSettings
    {
        /// <summary>
        /// Reads the Languages element, which may be missing; one Language object per culture.
        /// </summary>
        internal LanguageSettings(XElement languages)
        {
            IEnumerable<XElement> active = languages == null ? new XElement[0] : languages.Elements("Language");
            ActiveLanguages = new Composition<Language>(active.Select(e => new Language(new CultureInfo((string)e.Attribute("Culture")))));
            EditingLanguage = Find((string)languages?.Attribute("Editing"));
            ReferenceLanguage = Find((string)languages?.Attribute("Reference"));
        }

        public Language EditingLanguage { get; }
        public Language ReferenceLanguage { get; }
        public Composition<Language> ActiveLanguages { get; }

        private Language Find(string culture)
        {
            return culture == null ? null : ActiveLanguages.FirstOrDefault(l => l.Culture.Name == culture) ?? new Language(new CultureInfo(culture));
        }
    }

    public class Language
    {
        internal Language(CultureInfo culture)
        {
            Culture = culture;
        }

        public CultureInfo Culture { get; }
    }
}
