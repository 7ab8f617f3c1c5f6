using System.IO;
using System.Text;
using Xunit;

namespace SolneRen.Tests
{
    [Collection("Machine")]
    public class AlririoHTTPTests
    {
        private readonly Machine _machine;

        public AlririoHTTPTests(Machine machine)
        {
            _machine = machine;
            // xUnit builds a new instance for each test, so this runs before every test and undoes
            // what an earlier test changed with SetLocale, SetOperatingSystemSku or ProxyTo.
            _machine.Reset();
        }

        [Fact]
        public void GetXmlData_ReturnsTheServerInfoOfThisMachine()
        {
            // T48 is mapped by the ALU_Config.xml of the install directory, which is not the working directory.
            string xml = _machine.Publish("EN", Machine.Model, "T48");

            string error;
            Assert.Equal(xml, AlririoHTTP.GetXmlData(out error));
            Assert.Equal("", error);
        }

        [Fact]
        public void GetXmlData_AfterAnEmptyAnswer_StillReachesTheServer()
        {
            _machine.Publish("EN", Machine.Model, "T48", "");

            string error;
            Assert.Equal("", AlririoHTTP.GetXmlData(out error));
            Assert.Equal("", error);
            string xml = _machine.Publish("EN", Machine.Model, "T48");
            Assert.Equal(xml, AlririoHTTP.GetXmlData(out error));
            Assert.Equal("", error);
        }

        [Fact]
        public void GetXmlDataByModelSkuLang_ReturnsTheNamedFile_AndTheServersCodeForOneItLacks()
        {
            string xml = _machine.Publish("DE", "OTHER-7", "W10H64");

            string error;
            Assert.Equal(xml, AlririoHTTP.GetXmlDataByModelSkuLang("OTHER-7", "W10H64", "DE", out error));
            Assert.Equal("", error);
            Assert.Equal("", AlririoHTTP.GetXmlDataByModelSkuLang("OTHER-7", "W10H64", "FR", out error));
            Assert.Equal("404", error);
        }

        [Fact]
        public void PostData_DeliversTheBytes()
        {
            byte[] data = Encoding.ASCII.GetBytes("Model=" + Machine.Model);

            string error;
            Assert.Equal(0, AlririoHTTP.PostData("http://update-server.test/MachineInfo/TM-100.txt", data, out error));
            Assert.Equal("0", error);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_machine.Folder, "server", "MachineInfo", "TM-100.txt")));
        }

        [Fact]
        public void PostData_ReturnsMinusOne_ForAnUnreachableServer()
        {
            // ClosedPort frees its port before returning, so connecting through this proxy is
            // refused.
            Machine.ProxyTo(Machine.ClosedPort());

            string error;
            Assert.Equal(-1, AlririoHTTP.PostData("http://update-server.test/MachineInfo/TM-100.txt", new byte[] { 1 }, out error));
            Assert.NotEqual("", error);
        }

        [Fact]
        public void GetGDUrl_IsTheDownloadServerThatTheUATSwitchSelects()
        {
            // Machine's constructor sets the UAT registry value to 1, and this address is what
            // that setting is expected to select.
            Assert.Equal("https://203.0.113.74/GDFiles", AlririoHTTP.GetGDUrl());
        }

        [Theory]
        [InlineData("zh_CN.UTF-8", "ZH-CHS")]
        [InlineData("zh_TW.UTF-8", "ZH-CHT")]
        public void GetXmlData_AsksForTheChineseOfTheLocale(string locale, string culture)
        {
            // The locale comes from LC_ALL; Reset puts it back to en_US for the next test.
            Machine.SetLocale(locale);
            string xml = _machine.Publish(culture, Machine.Model, "T48");

            string error;
            Assert.Equal(xml, AlririoHTTP.GetXmlData(out error));
        }

        [Fact]
        public void GetXmlData_AsksForOSCodeXXX_WhenNoMappingFits()
        {
            // The only mapping in ALU_Config.xml has SKU 48, so SKU 7 matches none and the file
            // name must use XXX.
            _machine.SetOperatingSystemSku("7");
            string xml = _machine.Publish("EN", Machine.Model, "XXX");

            string error;
            Assert.Equal(xml, AlririoHTTP.GetXmlData(out error));
        }

        [Fact]
        public void GetXmlData_ReportsAnUnreachableServer()
        {
            Machine.ProxyTo(Machine.ClosedPort());

            string error;
            Assert.Equal("", AlririoHTTP.GetXmlData(out error));
            // No proxy answers, so the error starts with 503 rather than being an ALURC code from
            // the server.
            Assert.StartsWith("503", error);
        }
    }
}
