/*
 * Reads the whole SEeprom reserved block through the common platform services, page by page, into
 * one byte array. It returns the array only if its first 16-bit word passes a compatibility and
 * size check. Every failure is logged and yields null. EpsaLogInfoRetriever parses the returned
 * buffer.
 */
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Retrieve original ePSA log data from se eeprom
    /// </summary>
    public class EpsaLogDataRetriever : DebugExProperty, IEpsaLogDataRetriever
    {
        private readonly ICommonPlatformServices _cps;
        private readonly IDtpLog _log;

        /// <summary>
        /// The top bit of the first word must be set for the data to be accepted. The low 15 bits
        /// (SizeInfoMask) give the log length in bytes, header included.
        /// </summary>
        private const int CompatibilityBitMask = 0x8000;
        internal const int SizeInfoMask = 0x7fff;
        private const int SizeOfHeader = 4;

        public EpsaLogDataRetriever(IDtpLog log, ICommonPlatformServices cps) : base(log)
        {
            _log = log;
            // With null services the field stays unset; the error is logged here and the
            // constructor does not throw.
            if (cps == null)
            {
                _log.Error(EpsaLogCollectorPlugin.ErrorMessage).Debug("EpsaLogDataRetriever: Can not reach CommonPlatformServices.");
                return;
            }
            _cps = cps;
        }

        /// <summary>
        /// Read all log pages from the eeprom
        /// </summary>
        public byte[] ReadAllSEepromPages()
        {
            var blockSize = _cps.SEepromInstance.GetSEepromReservedBlockSize();
            var pageSize = _cps.SEepromInstance.GetSEepromPageSize();
            // 0xFFFF is rejected as a block size, and the page size must be positive and fit in
            // the block, so numOfPage is at least one.
            if (blockSize == 0xFFFF || pageSize <= 0 || pageSize > blockSize)
            {
                _log.Error(EpsaLogCollectorPlugin.ErrorMessage).Debug($"The {nameof(blockSize)}: {blockSize} or {nameof(pageSize)}: {pageSize} is invalid");
                return null;
            }
            // Integer division: a 1000-byte block with 256-byte pages gives 3 pages, and the last
            // 232 bytes of readBytes stay zero.
            var numOfPage = blockSize / pageSize;


            _log.Trace($"Num of Page: {numOfPage} \n BlockSize: {blockSize} \n PageSize: {pageSize}");

            //raw data
            byte[] readBytes = new byte[blockSize];

            for (ushort index = 0; index < numOfPage; index++)
            {
                // Each page lands at index * pageSize; with 256-byte pages, page 2 starts at byte
                // 512.
                _cps.SEepromInstance.ReadSEepromPage(index).CopyTo(readBytes, index * pageSize);

                //validate eeprom data
                if (index == 0)
                {
                    //first word is the data compatibility/size information
                    ushort sizeInfo = BitConverter.ToUInt16(readBytes, 0);
                    // Checked right after page 0 is copied, so later pages are not read when it
                    // fails. BitConverter uses host byte order; on little-endian hosts a word of
                    // 0x8100 passes and masks to a size of 256.
                    if ((sizeInfo & CompatibilityBitMask) != CompatibilityBitMask)
                    {
                        _log.Error(EpsaLogCollectorPlugin.ErrorMessage).Debug($"Compatibility check failed. Log Size is {sizeInfo:X4} ");
                        return null;
                    }

                    sizeInfo &= SizeInfoMask;
                    // The size must cover at least the 4-byte header and cannot exceed the block
                    // that was read.
                    if (sizeInfo > blockSize || sizeInfo < SizeOfHeader)
                    {
                        _log.Error(EpsaLogCollectorPlugin.ErrorMessage).Debug($"The log size {sizeInfo} is invalid ");
                        return null;
                    }
                }
            }
            return readBytes;
        }
    }
}
