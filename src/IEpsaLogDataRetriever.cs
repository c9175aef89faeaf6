/*
 * Contract that EpsaLogDataRetriever implements to read raw ePSA log bytes.
 */
namespace Torritix.TechHub.Plugins
{
    public interface IEpsaLogDataRetriever
    {
        byte[] ReadAllSEepromPages();
    }
}
