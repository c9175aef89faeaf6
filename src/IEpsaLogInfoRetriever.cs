/*
 * Contract for producing parsed ePSA records, plus a wrapper pairing each record with the id and
 * time the plugin uses.
 */
using Torritix.TechHub.Datatypes;

namespace Torritix.TechHub.Plugins
{
    public interface IEpsaLogInfoRetriever
    {
        List<EpsaLogInfoEx> GetAllEpsaLogInfo();
    }

    /// <summary>
    /// Record Header for CollectionDatatypeItem
    /// </summary>
    public class EpsaLogInfoEx
    {
        public string InstanceId { get; init; }
        public DateTimeOffset CollectionTime { get; init; }
        public EpsaLog Info { get; init; }
    }
}
