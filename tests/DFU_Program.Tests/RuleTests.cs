/*
 * Checks the frame codec, the device-info parser, the error-code lookup and firmware splitting,
 * using round trips and fixed expected values.
 */
namespace DFU_Program.Tests
{
    using Xunit;

    public class RuleTests
    {
        [Fact]
        public void FramesComeBackToTypeAndParametersAndBadOnesAreRefused()
        {
            byte type;
            byte[] para;
            byte[] frame = Protocol.Package(4, new byte[] { 1, 2, 3 });
            Assert.Equal(1, Protocol.AnalyzePacket(frame, out type, out para));
            Assert.Equal(4, type);
            Assert.Equal(new byte[] { 1, 2, 3 }, para);
            Assert.Equal(13, Protocol.Package(2).Length);
            // Changing the last byte, and then also the first, must each make AnalyzePacket return
            // 0 instead of 1.
            frame[frame.Length - 1]++;
            Assert.Equal(0, Protocol.AnalyzePacket(frame, out type, out para));
            frame[0]++;
            Assert.Equal(0, Protocol.AnalyzePacket(frame, out type, out para));
        }

        [Fact]
        public void DeviceInfTakesKnownKeysWithOneColon()
        {
            DeviceInf inf = new DeviceInf();
            // SV holds a second colon and CO has none, so both keep the default text, while the
            // unknown key XX is ignored.
            inf.GetDeviceInf("AN:QR-365,SV:V1:2,PR:QR-386C,XX:1,CO");
            Assert.Equal("QR-365", inf.APPSoftName);
            Assert.Equal("未知", inf.SoftwareVersion);
            Assert.Equal("QR-386C", inf.ProductModel);
            Assert.Equal("未知", inf.Company);
        }

        [Fact]
        public void ErrCodeNamesKnownCodesOnly()
        {
            Assert.Equal("升级包顺序错误", ErrCode.ErrCodeToStr(7));
            Assert.Equal("未定义错误代码", ErrCode.ErrCodeToStr(11));
        }

        [Fact]
        public void UpdataCutsPacketsAndSumsTheImage()
        {
            byte[] data = new byte[600];
            uint sum = 0;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte) (i * 7);
                sum += data[i];
            }
            Updata ud = new Updata();
            ud.FlashSel = 1;
            // The 600 bytes split as 256, 256 and 88, giving three packets. EndAddr is 0x100 plus
            // 0x258, which is 0x358.
            Assert.Equal(0, ud.ReadFile(0x100, data));
            Assert.Equal(3u, ud.PacketNum);
            Assert.Equal(0x358u, ud.EndAddr);
            Assert.Equal(data[256], ud.GetPacket(1)[0]);
            Assert.Equal(88, ud.GetPacket(2).Length);
            // Chack must equal the plain sum of all bytes, and an empty image must not return 0.
            Assert.Equal(sum, ud.Chack);
            Assert.NotEqual(0, new Updata().ReadFile(0, new byte[0]));
        }
    }
}
