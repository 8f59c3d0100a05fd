// Stand-in for Siemens' Openness V16 (Siemens.Engineering), part of TIA Portal, a host program that
// is not on these machines: devices, device groups and device items read from the project file.
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Engineering.HW
{
    /// <summary>
    /// The Device elements of a project or device group.
    /// </summary>
    public class DeviceComposition : Composition<Device>
    {
        internal DeviceComposition(XElement container, IEngineeringObject parent) : base(container.Elements("Device").Select(e => new Device(e, parent)))
        {
        }
    }

    public abstract class DeviceGroup : EngineeringObject
    {
        internal DeviceGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
            Devices = new DeviceComposition(element, this);
        }

        public DeviceComposition Devices { get; }
    }

    public class DeviceUserGroup : DeviceGroup
    {
        internal DeviceUserGroup(XElement element, IEngineeringObject parent) : base(element, parent)
        {
            Groups = Children("DeviceGroup", e => new DeviceUserGroup(e, this));
        }

        public Composition<DeviceUserGroup> Groups { get; }
    }

    public class Device : EngineeringObject
    {
        internal Device(XElement element, IEngineeringObject parent) : base(element, parent)
        {
            DeviceItems = Children("DeviceItem", e => new DeviceItem(e, this));
        }

        public Composition<DeviceItem> DeviceItems { get; }

        public Composition<DeviceItem> Items
        {
            get { return DeviceItems; }
        }
    }

    public class DeviceItem : EngineeringObject, IEngineeringServiceProvider
    {
        private readonly PlcSoftware Software;

        internal DeviceItem(XElement element, IEngineeringObject parent) : base(element, parent)
        {
            Items = Children("DeviceItem", e => new DeviceItem(e, this));
            XElement software = element.Element("PlcSoftware");
            Software = software == null ? null : new PlcSoftware(software, this);
        }

        public Composition<DeviceItem> Items { get; }

        /// <summary>
        /// Gives a SoftwareContainer where the item holds a PLC software, else null.
        /// </summary>
        public T GetService<T>() where T : class
        {
            return Software != null && typeof(T) == typeof(SoftwareContainer) ? new SoftwareContainer(Software) as T : null;
        }
    }
}

namespace Siemens.Engineering.HW.Features
{
    public class SoftwareContainer
    {
        internal SoftwareContainer(PlcSoftware software)
        {
            Software = software;
        }

        public PlcSoftware Software { get; }
    }
}
