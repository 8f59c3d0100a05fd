// Stand-in for Siemens' Openness V16 (Siemens.Engineering), part of TIA Portal, a host program that
// is not on these machines: the PLC software, its groups, blocks, tag tables and data types, read from
// the project file.
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Engineering.SW
{
    public class PlcSoftware : EngineeringObject
    {
        internal PlcSoftware(XElement element, IEngineeringObject parent) : base(element, parent)
        {
            BlockGroup = new PlcBlockSystemGroup(element.Element("BlockGroup"), this);
            TagTableGroup = new PlcTagTableSystemGroup(element.Element("TagTableGroup"), this);
            TypeGroup = new PlcTypeSystemGroup(element.Element("TypeGroup"), this);
            // This group is built on an empty element and holds nothing from the project file,
            // while in Openness it holds the project's external source files.
            ExternalSourceGroup = new PlcExternalSourceSystemGroup(new XElement("ExternalSourceGroup"), this);
        }

        public PlcBlockSystemGroup BlockGroup { get; }
        public PlcTagTableSystemGroup TagTableGroup { get; }
        public PlcTypeSystemGroup TypeGroup { get; }
        public PlcExternalSourceSystemGroup ExternalSourceGroup { get; }
    }
}

namespace Siemens.Engineering.SW.ExternalSources
{
    public class PlcExternalSourceSystemGroup : EngineeringObject
    {
        internal PlcExternalSourceSystemGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }

        /// <summary>
        /// Writes the source texts of the blocks into one file.
        /// </summary>
        public void GenerateSource(IEnumerable<PlcBlock> blocks, FileInfo sourceFile)
        {
            File.WriteAllLines(sourceFile.FullName, blocks.Select(b => b.Element.Value));
        }
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public enum ProgrammingLanguage
    {
        Undef,
        STL,
        LAD,
        FBD,
        SCL,
        DB,
        GRAPH,
        SDB,
        CPU_DB,
        F_LAD,
        F_FBD,
        F_DB,
        F_STL,
        F_CALL,
        F_LAD_LIB,
        F_FBD_LIB,
        LAD_IEC,
        FBD_IEC,
        CFC,
        Motion_DB,
        CEM,
        ProDiag,
        ProDiag_OB
    }

    public class PlcBlock : EngineeringObject
    {
        internal PlcBlock(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }

        /// <summary>
        /// A block of the class that its Kind names; any other kind gives a plain PlcBlock.
        /// </summary>
        internal static PlcBlock Create(XElement element, IEngineeringObject parent)
        {
            switch ((string)element.Attribute("Kind"))
            {
                case "OB":
                    return new OB(element, parent);
                case "FB":
                    return new FB(element, parent);
                case "FC":
                    return new FC(element, parent);
                case "GlobalDB":
                    return new GlobalDB(element, parent);
                case "InstanceDB":
                    return new InstanceDB(element, parent);
                default:
                    return new PlcBlock(element, parent);
            }
        }

        public ProgrammingLanguage ProgrammingLanguage
        {
            get { return (ProgrammingLanguage)Enum.Parse(typeof(ProgrammingLanguage), (string)Element.Attribute("Language") ?? "Undef"); }
        }

        public bool IsKnowHowProtected
        {
            get { return IsSet("KnowHowProtected"); }
        }

        /// <summary>
        /// Refuses an inconsistent block, as Openness does.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options)
        {
            if ((bool?)Element.Attribute("Consistent") == false)
            {
                throw new InvalidOperationException("Inconsistent block " + Name + " can not be exported");
            }
            // The options argument is ignored and the block's own element from the project file is
            // saved, whereas Openness writes a SimaticML document and WithDefaults adds default
            // values to it.
            WriteElement(path);
        }
    }

    public class OB : PlcBlock
    {
        internal OB(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }
    }

    public class FB : PlcBlock
    {
        internal FB(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }
    }

    public class FC : PlcBlock
    {
        internal FC(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }
    }

    public class GlobalDB : PlcBlock
    {
        internal GlobalDB(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }
    }

    public class InstanceDB : PlcBlock
    {
        internal InstanceDB(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }
    }

    public abstract class PlcBlockGroup : EngineeringObject
    {
        internal PlcBlockGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
            Groups = Children("Group", e => new PlcBlockUserGroup(e, this));
            Blocks = Children("Block", e => PlcBlock.Create(e, this));
        }

        public Composition<PlcBlockUserGroup> Groups { get; }
        public Composition<PlcBlock> Blocks { get; }
    }

    public class PlcBlockSystemGroup : PlcBlockGroup
    {
        internal PlcBlockSystemGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }
    }

    public class PlcBlockUserGroup : PlcBlockGroup
    {
        internal PlcBlockUserGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }
    }

    /// <summary>
    /// The group of system blocks; the project file has none.
    /// </summary>
    public class PlcSystemBlockGroup : EngineeringObject
    {
        internal PlcSystemBlockGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
            Groups = Children("Group", e => new PlcSystemBlockGroup(e, this));
            Blocks = Children("Block", e => PlcBlock.Create(e, this));
        }

        public Composition<PlcSystemBlockGroup> Groups { get; }
        public Composition<PlcBlock> Blocks { get; }
    }
}

namespace Siemens.Engineering.SW.Tags
{
    public abstract class PlcTagTableGroup : EngineeringObject
    {
        internal PlcTagTableGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
            Groups = Children("Group", e => new PlcTagTableUserGroup(e, this));
            TagTables = Children("TagTable", e => new PlcTagTable(e, this));
        }

        public Composition<PlcTagTableUserGroup> Groups { get; }
        public Composition<PlcTagTable> TagTables { get; }
    }

    public class PlcTagTableSystemGroup : PlcTagTableGroup
    {
        internal PlcTagTableSystemGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }
    }

    public class PlcTagTableUserGroup : PlcTagTableGroup
    {
        internal PlcTagTableUserGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }
    }

    public class PlcTagTable : EngineeringObject
    {
        internal PlcTagTable(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }

        /// <summary>
        /// The ExportOptions argument is ignored here as well, and the table's element from the
        /// project file is written as it stands.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options)
        {
            WriteElement(path);
        }
    }
}

namespace Siemens.Engineering.SW.Types
{
    public abstract class PlcTypeGroup : EngineeringObject
    {
        internal PlcTypeGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
            Groups = Children("Group", e => new PlcTypeUserGroup(e, this));
            Types = Children("Type", e => new PlcType(e, this));
        }

        public Composition<PlcTypeUserGroup> Groups { get; }
        public Composition<PlcType> Types { get; }
    }

    public class PlcTypeSystemGroup : PlcTypeGroup
    {
        internal PlcTypeSystemGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }
    }

    public class PlcTypeUserGroup : PlcTypeGroup
    {
        internal PlcTypeUserGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }
    }

    public class PlcType : EngineeringObject
    {
        internal PlcType(XElement element, IEngineeringObject parent) : base(element, parent)
        {
        }

        public bool IsKnowHowProtected
        {
            get { return IsSet("KnowHowProtected"); }
        }

        public void Export(FileInfo path, ExportOptions options)
        {
            WriteElement(path);
        }
    }
}
