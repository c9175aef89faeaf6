/*
 * Turns the raw buffer from EpsaLogDataRetriever into EpsaLog records. GetAllEpsaLogInfo walks
 * variable-length records from just after the 4-byte header up to the size given in the first
 * word, advancing by each record's leading size byte. CreateEpsaLog decodes one record's fixed
 * fields and its NUL-separated string table, and DecodeTimestamp unpacks the 32-bit packed date
 * and time. A record that fails to parse is logged and dropped alone. A timestamp that forms no
 * valid date falls back to a fixed value instead.
 */
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using System.Text;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;

namespace Torritix.TechHub.Plugins
{
    public class EpsaLogInfoRetriever : DebugExProperty, IEpsaLogInfoRetriever
    {
        private readonly IDtpLog _log;
        private readonly IEpsaLogDataRetriever _epsaLogData;

        private const int SizeOfHeader = 4;
        /// <summary>
        /// Record layout as read here: byte 0 size, byte 1 flags, bytes 2-5 timestamp, bytes 6-7
        /// diagnostic version, bytes 8-11 error code, and strings from byte 15 to the record's end.
        /// Bytes 12-14 are not read.
        /// </summary>
        private const int SizeOfDiagRecordHeader = 15;
        private const int OffsetOfFlags = 1;
        private const int OffsetOfTimestamp = 2;
        private const int OffsetOfDiagnosticVersion = 6;
        private const int OffsetOfErrorCode = 8;

        public EpsaLogInfoRetriever(IDtpLog log, ICommonPlatformServices cps) : base(log)
        {
            _log = log;
            // Built here from the same log and services, so this class owns its byte reader.
            _epsaLogData = new EpsaLogDataRetriever(log, cps);
        }
        /// <summary>
        /// get ePSA log information
        /// </summary>
        public List<EpsaLogInfoEx> GetAllEpsaLogInfo()
        {
            var readBytes = _epsaLogData.ReadAllSEepromPages();
            // Null is passed up to the plugin, which returns an empty collection for it.
            if (readBytes == null || readBytes.Length == 0)
            {
                return null;
            }

            var entries = new List<EpsaLogInfoEx>();

            // first word is the compat/size. mask off bits 14-0 for size
            int recordPosition = 0;
            // Same masking as the reader's check; sizeOfLog is the offset where record data ends,
            // e.g. a word of 0x8040 gives 64.
            var sizeOfLog = BitConverter.ToUInt16(readBytes, recordPosition) & EpsaLogDataRetriever.SizeInfoMask;
            recordPosition += SizeOfHeader;

            var epsaIndex = 0;
            // Example: with sizeOfLog 64 and two 30-byte records, records start at 4 and 34, and
            // the loop ends at 64.
            while (recordPosition < sizeOfLog)
            {
                // First byte is size of record by writing layout spec
                byte recordSize = readBytes[recordPosition];
                // A record that fails to parse is skipped, but its size byte still moves the
                // position on. epsaIndex is not consumed, so ids stay consecutive over parsed
                // records.
                var record = CreateEpsaLog(readBytes, recordPosition);
                if (record != null)
                {
                    // Send it to receiver
                    entries.Add(
                        new EpsaLogInfoEx()
                        {
                            InstanceId = $"ePSALog_{epsaIndex++}",
                            CollectionTime = DateTimeOffset.UtcNow,
                            Info = record
                        });
                }

                // A zero size would leave the position unchanged and repeat forever, so the walk
                // stops after trying that record.
                if (recordSize == 0)
                {
                    break;
                }

                // To the next record
                recordPosition += recordSize;
            }
            return entries;
        }


        private Datatypes.EpsaLog CreateEpsaLog(byte[] readBytes, int recordPosition)
        {
            try
            {
                // The size byte counts the whole record, header included, so the string table is
                // diagRecSize - 15 bytes. A size under 15, or a record running past the buffer,
                // throws and lands in the catch.
                byte diagRecSize = readBytes[recordPosition]; //DiagWriteRecordMemory.DebugSize
                var currentPosition = recordPosition + OffsetOfTimestamp; // DiagWriteRecordMemory.TimeStamp
                uint timestamp = BitConverter.ToUInt32(readBytes, currentPosition);

                _log.Trace(EpsaLogCollectorPlugin.ErrorMessage).Trace($"{nameof(diagRecSize)}: {diagRecSize}, \n {nameof(timestamp)}: {DecodeTimestamp(timestamp)},\n Flag: {readBytes[recordPosition + OffsetOfFlags]}");
                // Only bit 0 of the flags byte is used, marking a passed test.
                var epsaLog = new Datatypes.EpsaLog
                {
                    TestPass = (readBytes[recordPosition + OffsetOfFlags] & 0x1) == 0x1,
                    Timestamp = Timestamp.FromDateTime(DecodeTimestamp(timestamp))
                };

                currentPosition = recordPosition + OffsetOfErrorCode;  //DiagWriteRecordMemory.ErrorCode;
                // Multi-byte fields are read with BitConverter and so in the host's byte order.
                epsaLog.ErrorCode = BitConverter.ToUInt32(readBytes, currentPosition);

                currentPosition = recordPosition + OffsetOfDiagnosticVersion; //DiagWriteRecordMemory.DiagnosticVer;
                epsaLog.DiagnosticVersion = BitConverter.ToUInt16(readBytes, currentPosition);

                //Read String
                currentPosition = recordPosition + SizeOfDiagRecordHeader; // DiagWriteRecordMemory.Diag_Record_Hdr_Size
                var stringTable = Encoding.ASCII.GetString(readBytes, currentPosition, diagRecSize - SizeOfDiagRecordHeader);
                _log.Trace(EpsaLogCollectorPlugin.ErrorMessage).Trace($"Readstringssize: {diagRecSize - SizeOfDiagRecordHeader}, \n {nameof(stringTable)}: {stringTable}");

                if (!string.IsNullOrEmpty(stringTable))
                {
                    // Empty pieces from padding or consecutive NULs are dropped. A '~' piece sets
                    // ValidationCode without the tilde and '#' pieces are ignored. Any other piece
                    // overwrites Description, so the last one wins.
                    foreach (var str in stringTable.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        //starts with '~' – Validation Code String
                        if (str.StartsWith("~"))
                        {
                            epsaLog.ValidationCode = str[1..];
                        }
                        //starts with '#' – Sub Test Number String
                        else if (!str.StartsWith("#"))
                        {
                            epsaLog.Description = str; //Occurrence String
                        }
                    }
                }
                return epsaLog;

            }
            catch (Exception e)
            {
                _log.Error(EpsaLogCollectorPlugin.ErrorMessage).Debug(e);
                return null;
            }
        }

        private DateTime DecodeTimestamp(uint timeStamp)
        {
            try
            {
                // Packed fields from high to low bits: year offset 31-26 (added to 2000, so at
                // most 2063), month 25-22, day 21-17, hour 16-12, minute 11-6, second 5-0.
                int year = (int)(timeStamp >> 26 & 0x3F) + 2000;
                int month = (int)(timeStamp >> 22 & 0x0F);
                int day = (int)(timeStamp >> 17 & 0x1F);
                int hour = (int)(timeStamp >> 12 & 0x1F);
                int minute = (int)(timeStamp >> 6 & 0x3F);
                int second = (int)(timeStamp & 0x3F);
                _log.Trace($"{nameof(year)}: {year}, {nameof(month)}: {month}, {nameof(day)}: {day}, {nameof(hour)}: {hour}, {nameof(minute)}: {minute}, {nameof(second)}: {second}");
                // The fields are taken as local time and converted to UTC with the host's time
                // zone. A zero month or day or any out-of-range field makes the constructor throw.
                return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local).ToUniversalTime();
            }
            catch (Exception e)
            {
                _log.Error(EpsaLogCollectorPlugin.ErrorMessage).Debug(e);
                // Fallback when the packed fields form no valid date, so a bad timestamp does not
                // drop the record.
                return new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }

        }
    }
}
