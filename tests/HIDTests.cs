/*
 * Exercises HID end to end. Because values persist between tests, each test writes before it
 * reads, and one test reads an entry that no test writes. xUnit builds a new instance for every
 * test, so the constructor's ConnectHID gives each test a fresh connection. The shared collection
 * keeps these tests from running alongside ProgramTests.
 */
using System;
using Xunit;

namespace DFU_Example.Tests
{
    // HID → LSProtocol → LSHid → DeviceManagement → the stand-in in stubs/, whose drive keeps its
    // table for the whole run.
    [Collection("drive")]
    public class HIDTests
    {
        private readonly HID hid = new HID();

        public HIDTests()
        {
            hid.ConnectHID();
        }

        [Fact]
        public void ConnectsAndDisconnects()
        {
            Assert.True(hid.IsConnected());
            hid.DisconnectHID();
            Assert.False(hid.IsConnected());
        }

        [Fact]
        public void WrittenTextReadsBack()
        {
            Assert.True(hid.Write(INDEX.ADC_D_BKGND, 0, 12));
            Assert.Equal("12", hid.Read(INDEX.ADC_D_BKGND, 0));
        }

        [Fact]
        public void WritesAWord()
        {
            Assert.True(hid.Write(INDEX.ADC_D_BKGND_Y, 0, 500));
        }

        [Fact]
        public void ReadOfAnEntryNeverWrittenIsAnIllegalAddress()
        {
            Exception ex = Assert.Throws<Exception>(() => hid.Read(INDEX.ZADC_K_OFFSET, 0));
            Assert.Equal("USB HID Illigal data address", ex.Message);
        }

        [Fact]
        public void ReadReconnectsAfterDisconnect()
        {
            Assert.True(hid.Write(INDEX.ADC_D_BKGND, 1, 7));
            hid.DisconnectHID();
            // Read reconnects on its own after DisconnectHID, unlike Write, which throws in
            // WriteAfterDisconnectIsACommunicationError. Sub-index 1 keeps this value apart from
            // the one WrittenTextReadsBack stores at 0.
            Assert.Equal("7", hid.Read(INDEX.ADC_D_BKGND, 1));
            Assert.True(hid.IsConnected());
        }

        [Fact]
        public void WriteOfTextLongerThanTheDataBlockIsAnIllegalValue()
        {
            // 41 characters is one more than the 40 the data block holds, the limit
            // LSProtocolTests checks.
            Exception ex = Assert.Throws<Exception>(() => hid.Write(INDEX.APP_VERSION, 0, new string('v', 41)));
            Assert.Equal("USB HID Illigal data values", ex.Message);
        }

        [Fact]
        public void WriteOfAnUnhandledIndexIsRefused()
        {
            Exception ex = Assert.Throws<Exception>(() => hid.Write(INDEX.GDARM_EPOCTRL_T, 0, 1));
            Assert.Equal("정의되지 않은 Parameter Write", ex.Message);
        }

        [Fact]
        public void WriteAfterDisconnectIsACommunicationError()
        {
            hid.DisconnectHID();
            Exception ex = Assert.Throws<Exception>(() => hid.Write(INDEX.ADC_K_POSZ, 0, 7));
            Assert.Equal("USB 통신 에러(연결안됨)", ex.Message);
        }

        [Fact]
        public void ReadWhileTheDriveIsUnpluggedIsACommunicationError()
        {
            hid.DisconnectHID();
            // Setting this makes the reconnect inside Read fail, and the finally clears it so
            // later tests find the drive again.
            Environment.SetEnvironmentVariable("WINHID_UNPLUGGED", "1");
            try
            {
                Exception ex = Assert.Throws<Exception>(() => hid.Read(INDEX.ADC_D_BKGND, 0));
                Assert.Equal("USB 통신 에러(연결안됨)", ex.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINHID_UNPLUGGED", null);
            }
        }
    }
}
