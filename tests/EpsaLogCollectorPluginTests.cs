/*
 * Tests drive the EPSA log collector as the host does, against SEEPROM images built byte by byte.
 * The helpers pack a timestamp, lay out one record, and join records behind a header word into a
 * page-aligned block. Collect wraps that block in platform services and an agent, then invokes the
 * plug-in's private collection method by reflection. The cases cover all records, one record by
 * instance id, rejected blocks, a missing dependency, short and zero-length records, and an
 * impossible date.
 */
using System.Reflection;
using System.Text;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions;
using Xunit;
using ProtoTimestamp = Google.Protobuf.WellKnownTypes.Timestamp;

namespace Torritix.TechHub.Plugins.Tests
{
    // One class, so the tests that swap standard error never run side by side.
    public class EpsaLogCollectorPluginTests
    {
        private const int PageSize = 32;

        /// <summary>
        /// Packs fields from bit 26 down: years since 2000, then month, day, hour, minute and
        /// second, the last two six bits each; 2024-03-15 10:30:05 gives 24&lt;&lt;26 | 3&lt;&lt;22
        /// | 15&lt;&lt;17 | 10&lt;&lt;12 | 30&lt;&lt;6 | 5.
        /// </summary>
        private static uint Timestamp(int year, int month, int day, int hour, int minute, int second) =>
            (uint)((year - 2000) << 26 | month << 22 | day << 17 | hour << 12 | minute << 6 | second);

        // The stored time is read as local time and converted to UTC.
        private static ProtoTimestamp Utc(int year, int month, int day, int hour, int minute, int second) =>
            ProtoTimestamp.FromDateTime(new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local).ToUniversalTime());

        private static byte[] Record(byte flags, uint timestamp, ushort version, uint errorCode, params string[] strings)
        {
            // Each string is ASCII followed by a NUL, so "Kept" adds 5 bytes.
            var text = Encoding.ASCII.GetBytes(string.Concat(strings.Select(s => s + "\0")));
            // A 15-byte fixed part precedes the text, leaving bytes 12 to 14 zero; byte 0 holds
            // the whole length, text included.
            var record = new byte[15 + text.Length];
            record[0] = (byte)record.Length;
            record[1] = flags;
            BitConverter.GetBytes(timestamp).CopyTo(record, 2);
            BitConverter.GetBytes(version).CopyTo(record, 6);
            BitConverter.GetBytes(errorCode).CopyTo(record, 8);
            text.CopyTo(record, 15);
            return record;
        }

        // The header word (bit 15 set, log size in bits 14-0), then the records, in whole pages.
        private static byte[] Block(params byte[][] records)
        {
            var log = records.SelectMany(r => r).ToArray();
            // Rounds the 4 header bytes plus the log up to whole pages: one 17-byte record gives
            // (21 + 31) / 32 * 32 = 32.
            var block = new byte[(4 + log.Length + PageSize - 1) / PageSize * PageSize];
            BitConverter.GetBytes((ushort)(0x8000 | 4 + log.Length)).CopyTo(block, 0);
            log.CopyTo(block, 4);
            return block;
        }

        // As the host does: the plug-in made with the agent, its private [CollectionMethod] called by reflection.
        private static List<CollectionDatatypeItem<EpsaLog>> Collect(IAgent agent, ItemId itemId)
        {
            // Only instance non-public methods are searched, and Single needs exactly one of them
            // marked.
            var collect = typeof(EpsaLogCollectorPlugin).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Single(m => m.GetCustomAttribute<CollectionMethodAttribute>() != null);
            // DoNotWrapExceptions keeps the plug-in's own exception types visible to Assert.Throws
            // instead of a TargetInvocationException.
            return (List<CollectionDatatypeItem<EpsaLog>>)collect.Invoke(new EpsaLogCollectorPlugin(agent),
                BindingFlags.DoNotWrapExceptions, null, [itemId, CancellationToken.None], null);
        }

        private static List<CollectionDatatypeItem<EpsaLog>> Collect(byte[] block, ItemId itemId = null, int pageSize = PageSize) =>
            Collect(new Agent(new PlatformServices(block, pageSize)), itemId ?? ItemId.All);

        [Fact]
        public void CollectsEveryRecordInOrder()
        {
            var items = Collect(Block(
                Record(1, Timestamp(2024, 3, 15, 10, 30, 5), 4301, 0, "~VC1", "Memory test"),
                Record(0, Timestamp(2024, 6, 2, 14, 5, 40), 4302, 0x20000142, "#12", "~VC2", "Hard drive")));

            // Instance ids count from 0 in the order the records appear.
            Assert.Equal(["ePSALog_0", "ePSALog_1"], items.Select(i => i.ItemId.ToString()));
            // Flags 1 is expected as TestPass; the "~" string becomes ValidationCode without its
            // tilde, the last string the Description, and "#12" appears nowhere.
            Assert.Equal(
            [
                new EpsaLog { TestPass = true, Timestamp = Utc(2024, 3, 15, 10, 30, 5), DiagnosticVersion = 4301, ValidationCode = "VC1", Description = "Memory test" },
                new EpsaLog { Timestamp = Utc(2024, 6, 2, 14, 5, 40), DiagnosticVersion = 4302, ErrorCode = 0x20000142, ValidationCode = "VC2", Description = "Hard drive" }
            ], items.Select(i => i.Data));
        }

        [Fact]
        public void CollectsOneRecordByInstanceId()
        {
            var block = Block(Record(1, Timestamp(2024, 3, 15, 10, 30, 5), 1, 0, "First"), Record(0, Timestamp(2024, 3, 16, 10, 30, 5), 1, 0, "Second"));

            var item = Assert.Single(Collect(block, new ItemId("ePSALog_1")));
            Assert.Equal(new ItemId("ePSALog_1"), item.ItemId);
            Assert.Equal("Second", item.Data.Description);
            // Only two records exist, so index 2 throws rather than giving an empty list.
            Assert.Throws<ArgumentOutOfRangeException>(() => Collect(block, new ItemId("ePSALog_2")));
        }

        /// <summary>
        /// The good case is a 64-byte block, 32-byte pages and header 0x8015 (bit 15 set, size 21 =
        /// 4 + one 17-byte record); each row changes one input: block size, page size 0 or 65, bit
        /// 15 clear, or size 3 or 65.
        /// </summary>
        [Theory]
        [InlineData(0xFFFF, PageSize, 0x8015)]
        [InlineData(64, 0, 0x8015)]
        [InlineData(64, 65, 0x8015)]
        [InlineData(64, PageSize, 0x0015)]
        [InlineData(64, PageSize, 0x8003)]
        [InlineData(64, PageSize, 0x8041)]
        public void UnusableBlockGivesEmptyListAndLogsError(int blockSize, int pageSize, int header)
        {
            var block = new byte[blockSize];
            BitConverter.GetBytes((ushort)header).CopyTo(block, 0);
            Record(1, Timestamp(2024, 3, 15, 10, 30, 5), 1, 0, "x").CopyTo(block, 4);
            var error = new StringWriter();
            var standardError = Console.Error;
            // Standard error is swapped to capture the log line and restored in the finally block
            // even if the assertion fails.
            Console.SetError(error);
            try
            {
                Assert.Empty(Collect(block, pageSize: pageSize));
            }
            finally
            {
                Console.SetError(standardError);
            }
            Assert.Contains("ERROR [ePsaCol] Failure during the collection of Epsa information.", error.ToString());
        }

        [Fact]
        public void ThrowsWithoutPlatformServices() =>
            Assert.Throws<UnavailablePluginDependencyException>(() => Collect(new Agent(), ItemId.All));

        [Fact]
        public void ShortRecordIsSkippedWithoutAnIndexAndZeroLengthEndsTheWalk()
        {
            // Its first byte claims 10 bytes, fewer than the 15-byte fixed part.
            var shortRecord = new byte[10];
            shortRecord[0] = 10;
            var items = Collect(Block(
                shortRecord,
                Record(1, Timestamp(2024, 3, 15, 10, 30, 5), 1, 0, "Kept"),
                new byte[1],
                Record(1, Timestamp(2024, 3, 15, 10, 30, 5), 1, 0, "Never reached")));

            // The short record takes no index, so "Kept" is ePSALog_0; the lone zero byte ends the
            // walk before the last record.
            var item = Assert.Single(items);
            Assert.Equal("ePSALog_0", item.ItemId.ToString());
            Assert.Equal("Kept", item.Data.Description);
        }

        [Fact]
        public void OutOfRangeTimestampFallsBackTo2000()
        {
            // Month 0 gives no valid date, so the expected value is 2000-01-01 UTC.
            var item = Assert.Single(Collect(Block(Record(1, Timestamp(2024, 0, 15, 10, 30, 5), 1, 0, "Month 0"))));
            Assert.Equal(ProtoTimestamp.FromDateTime(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)), item.Data.Timestamp);
        }
    }
}
