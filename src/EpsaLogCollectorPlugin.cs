/*
 * Exposes ePSA test-result log records to the collection framework. The constructor only sets up a
 * deferred lookup. The first collection resolves the common platform services plugin through the
 * agent's plugin manager and builds an EpsaLogInfoRetriever over it. The collection method then
 * returns every parsed record or only those matching the requested item id.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions;
using System.Threading;

namespace Torritix.TechHub.Plugins
{
    [DtpPlugin("{5edda168-1170-42ec-821d-cc85406fe8e5}", "Epsa Log Collector Plugin", "Collect ePSA test results log")]
    [PluginRequires(Id = "{e61d6670-ae2c-4219-b2e8-d7aca45a8efe}", Version = "1.0.0.0")]
    public class EpsaLogCollectorPlugin : BaseCollectorPlugin
    {
        private const string Id = "{5edda168-1170-42ec-821d-cc85406fe8e5}";
        private const string Name = "Epsa Log Collector Plugin";
        /// <summary>
        /// Passed to the base collector constructor.
        /// </summary>
        private const string LogId = "ePsaCol";
        private const string Description = "Collect ePSA test results log";

        private readonly Lazy<IEpsaLogInfoRetriever> _retriever;
        private readonly IAgent _agent;

        internal const string ErrorMessage = "Failure during the collection of Epsa information.";

        public EpsaLogCollectorPlugin(IAgent agent) : base(LogId)
        {
            _agent = agent;
            // Lazy defers plugin resolution until the first collection, so the plugin can be
            // constructed before its dependency is available. With this constructor a factory
            // exception is cached, so a failed resolution is rethrown on every later access rather
            // than retried.
            _retriever = new Lazy<IEpsaLogInfoRetriever>(() =>
            {
                var cps = _agent.PluginManager.FindPluginsByType<ICommonPlatformServices>(PluginResolution.First).FirstOrDefault();
                if (cps == null)
                {
                    throw new UnavailablePluginDependencyException("ICommonPlatformServices is not ready - the CPS cannot be resolved.");
                }
                return new EpsaLogInfoRetriever(_log, cps);
            });
        }

        [CollectionMethod]
        private List<CollectionDatatypeItem<Datatypes.EpsaLog>> CollectEpsaInfo(ItemId itemId, CancellationToken cancellationToken)
        {
            // Null means the stored log failed validation or was empty; it becomes an empty list
            // rather than an error.
            var allEpsaEntries = _retriever.Value.GetAllEpsaLogInfo();
            if(allEpsaEntries == null)
            {
                return [];
            }

            if (itemId.IsAll)
            {
                return allEpsaEntries.Select(p => new CollectionDatatypeItem<Datatypes.EpsaLog>(p.Info, new ItemId(p.InstanceId), p.CollectionTime)).ToList();
            }

            // Ids are compared as ItemId values built from each record's InstanceId, such as
            // ePSALog_0.
            var entries = allEpsaEntries.Select(p => new {p, instanceItemId = new ItemId(p.InstanceId)})
                .Where(o => o.instanceItemId == itemId)
                .Select(o => new CollectionDatatypeItem<Datatypes.EpsaLog>(o.p.Info, o.instanceItemId, o.p.CollectionTime))
                .ToList();

            // An id that matches nothing raises ArgumentOutOfRangeException instead of returning
            // an empty list.
            if (!entries.Any())
            {
                throw new ArgumentOutOfRangeException(nameof(itemId), $"This itemId {itemId} does not exist");
            }
            return entries;
        }

    }
}
