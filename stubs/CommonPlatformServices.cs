// Stand-in for the Common Platform Services plug-in: its interfaces, and the plug-in with its SEEPROM device.
namespace Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces
{
    public interface ICommonPlatformServices
    {
        ISEeprom SEepromInstance { get; }
    }

    public interface ISEeprom
    {
        int GetSEepromReservedBlockSize();
        int GetSEepromPageSize();
        byte[] ReadSEepromPage(ushort index);
    }
}

namespace Torritix.TechHub.Plugins.CommonPlatformServices
{
    using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;

    /// <summary>
    /// Stand-in for the platform-services plug-in and its SEEPROM device: the reserved block is
    /// the bytes it is given, read in pages of the given size.
    /// </summary>
    public class PlatformServices(byte[] reservedBlock, int pageSize) : ICommonPlatformServices, ISEeprom
    {
        public ISEeprom SEepromInstance => this;

        public int GetSEepromReservedBlockSize() => reservedBlock.Length;

        public int GetSEepromPageSize() => pageSize;

        public byte[] ReadSEepromPage(ushort index) => reservedBlock.AsSpan(index * pageSize, pageSize).ToArray();
    }
}
