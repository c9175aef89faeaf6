// Stand-in for the Common Platform Services plug-in: its interfaces.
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
