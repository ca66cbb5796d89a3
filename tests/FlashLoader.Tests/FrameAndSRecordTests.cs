/*
 * Checks S-record parsing and reply-frame dispatch directly, without a connection.
 * AbstractSRecord.ConstructSRecord takes one line plus the application start address and returns a
 * subclass chosen by record type and address. Counters kept statically on AbstractSRecord add up
 * across calls, and ObmenexAduFrame.ConstructAduFrame picks a response class from a reply's bytes.
 */
using System;
using System.Text;
using Talvevan.Obmenex;
using Talvevan.Obmenex.Frames;
using Talvevan.SRecord;
using Xunit;

namespace FlashLoader.Tests
{
    /// <summary>
    /// The S-record classes and the dispatch of replies to their response classes.
    /// </summary>
    public class FrameAndSRecordTests
    {
        [Fact]
        public void RecordsAreTypedByKindAndDeviceInformationSitsAtTheMetadataAddress()
        {
            // The counters are static and keep growing across tests, so they are reset before the
            // five records below are counted.
            AbstractSRecord.ResetCount();

            AbstractSRecord header = AbstractSRecord.ConstructSRecord(Files.Line('0', 0, Encoding.ASCII.GetBytes("app.s19")), 0x08004000);
            // An S3 line at the start address given as second argument becomes
            // SRecordDeviceInformation, while the same kind of line at 0x08004040 becomes
            // SRecordDataSequence.
            AbstractSRecord information = AbstractSRecord.ConstructSRecord(Files.Line('3', 0x08004000, Files.DeviceInformation(146, "MVP")), 0x08004000);
            AbstractSRecord data = AbstractSRecord.ConstructSRecord(Files.Line('3', 0x08004040, Files.Block(0)), 0x08004000);
            AbstractSRecord count = AbstractSRecord.ConstructSRecord(Files.Line('5', 2, new byte[0]), 0x08004000);
            AbstractSRecord end = AbstractSRecord.ConstructSRecord(Files.Line('7', 0x08004000, new byte[0]), 0x08004000);

            Assert.Equal("app.s19", ((SRecordBlockHeader)header).FileName);
            SRecordDeviceInformation device = Assert.IsType<SRecordDeviceInformation>(information);
            Assert.Equal((byte)146, device.HardwareId);
            Assert.Equal("MVP", device.DefaultModelNumber);
            Assert.Equal(0x080040FFu, device.EndAddress);
            Assert.IsType<SRecordDataSequence>(data);
            Assert.Equal(Files.Block(0), data.Data);
            Assert.Equal(2, ((SRecordCount)count).RecordCount);
            Assert.Equal(0x08004000u, ((SRecordEndOfBlock)end).StartAddress);
            // There are five records in all, and two of them are S3 lines: the information record
            // and the data record.
            Assert.Equal(5u, AbstractSRecord.RecordCount);
            Assert.Equal(2u, AbstractSRecord.DataCount);
            Assert.All(new[] { header, information, data, count, end }, r => Assert.Null(r.ExceptionStatus));
        }

        /// <summary>
        /// In the first line the bytes 09 08 00 40 00 00 01 02 03 sum to 0x57 = 87, whose
        /// complement 255 − 87 = 168 is expected, against 0x0C = 12 given. The second line fails on
        /// both its lowercase start code and its checksum 0x9F, and only the start code is
        /// reported. The third line is cut short, so reading past its end throws.
        /// </summary>
        [Theory]
        [InlineData("S30908004000000102030C", "Exception", "Invalid checksum: 12 != 168")]
        [InlineData("s30908004000000102039F", "Exception", "Invalid start code: s")]
        [InlineData("S30908004000000102", "ArgumentOutOfRangeException", "")]
        public void TheFirstFailedCheckIsKeptInExceptionStatus(string line, string type, string message)
        {
            AbstractSRecord record = AbstractSRecord.ConstructSRecord(line, 0x08004000);

            Assert.Equal(type, record.ExceptionStatus.GetType().Name);
            // StartsWith with an empty prefix accepts any message, so the third case checks only
            // the exception type.
            Assert.StartsWith(message, record.ExceptionStatus.Message);
        }

        [Fact]
        public void UnsupportedRecordTypeIsRefused()
        {
            // An unsupported record type throws from ConstructSRecord instead of being kept in
            // ExceptionStatus.
            Exception refused = Assert.ThrowsAny<Exception>(() => AbstractSRecord.ConstructSRecord("S4030000FC", 0));

            Assert.Equal("Invalid record type: 4", refused.Message);
        }

        [Fact]
        public void RepliesAreDispatchedByFunctionCode()
        {
            // In these replies the second byte selects the class. For 0xED the next four bytes
            // give the address big-endian, so 08 00 40 80 becomes 0x08004080. For 0xEE the status
            // byte 0x08 is COMPLETED_OK.
            Assert.IsType<EraseApplicationResponse>(ObmenexAduFrame.ConstructAduFrame(new byte[] { 0x02, 0xEC }));
            Assert.Equal(0x08004080u, Assert.IsType<FlashDataResponse>(ObmenexAduFrame.ConstructAduFrame(new byte[] { 0x02, 0xED, 0x08, 0x00, 0x40, 0x80 })).Address);
            Assert.Equal(BootloaderStatusResponse.eBootloaderStatus.eBOOTLOADER_STATUS_COMPLETED_OK,
                Assert.IsType<BootloaderStatusResponse>(ObmenexAduFrame.ConstructAduFrame(new byte[] { 0x02, 0xEE, 0x08 })).Status);
            // An unknown function code such as 0x42 yields the base ObmenexAduFrame itself,
            // compared by exact type.
            Assert.Equal(typeof(ObmenexAduFrame), ObmenexAduFrame.ConstructAduFrame(new byte[] { 0x02, 0x42 }).GetType());
        }
    }
}
