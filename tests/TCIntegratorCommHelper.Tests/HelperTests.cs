using System;
using System.IO;
using TCIntegratorCommHelper.Common;
using Xunit;

namespace TCIntegratorCommHelper.Tests
{
    public class BABase64Tests
    {
        [Fact]
        public void SpecialFormSwapsPaddingAndRoundTrips()
        {
            Assert.Equal("YWI-", BABase64.EncodeSpecial("ab"));
            Assert.Equal("ab", BABase64.DecodeSpecial("YWI-"));
            Assert.Equal("", BABase64.DecodeSpecial("not base64!"));
        }
    }

    public class BAClientIniTests
    {
        [Fact]
        public void ApplyConfigurationMatchesKeysCaseInsensitively()
        {
            var ini = new BAClientIni();
            Assert.True(ini.ApplyConfiguration("httpPROXYport", "8080"));
            Assert.True(ini.ApplyConfiguration("DisableUDPP2P", "1"));
            Assert.False(ini.ApplyConfiguration("NoSuchKey", "1"));
            Assert.Equal(8080, ini.HTTPProxyPort);
            Assert.True(ini.DisableUDPP2P);
        }

        [Fact]
        public void GetConfigLinesGroupsKeysUnderTheirSections()
        {
            var ini = new BAClientIni();
            ini.ApplyConfiguration("HTTPProxy", "proxy.local");
            var lines = ini.GetConfigLines();
            Assert.Equal("[Settings]", lines[0]);
            Assert.Equal("DisableShowRemoteCursor=0", lines[1]);
            int proxy = lines.IndexOf("[Proxy]");
            Assert.Equal(6, proxy);
            Assert.Equal("UseSameConfigForHTTPS=0", lines[proxy + 1]);
            Assert.Contains("HTTPProxy=proxy.local", lines);
        }

        [Fact]
        public void GetIniFilePathJoinsTheFolderOrGivesNull()
        {
            Assert.Equal(Path.Combine("base", "MSP Anywhere Console", "MSPAClient.ini"), BAClientIni.GetIniFilePath("base"));
            Assert.Null(BAClientIni.GetIniFilePath(null));
        }
    }

    public class BEBinaryTests
    {
        [Fact]
        public void IntegersGoMostSignificantByteFirstAndReadBack()
        {
            var stream = new MemoryStream();
            new BEBinaryWriter(stream).Write(0x01020304);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, stream.ToArray());
            stream.Position = 0;
            Assert.Equal(0x01020304, new BEBinaryReader(stream).ReadInt32());
        }
    }
}
