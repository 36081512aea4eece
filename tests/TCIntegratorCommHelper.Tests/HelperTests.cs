/*
 * Unit tests of the helper types, each run in process: the '-' padding form of BABase64, key
 * matching, section layout and password round trip of BAClientIni, the byte order and short-read
 * handling of the big-endian reader and writer, and BALog's file when two threads log at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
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
            // Input that is not base64 decodes to an empty string rather than throwing.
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
            // An unknown key returns false, while keys differing only in case match and set their
            // typed property from the string.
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
            // Index 6 fixes how many lines of [Settings] precede [Proxy]; every key is written,
            // unset ones with their default, as the 0 of DisableShowRemoteCursor shows.
            Assert.Equal(6, proxy);
            Assert.Equal("UseSameConfigForHTTPS=0", lines[proxy + 1]);
            Assert.Contains("HTTPProxy=proxy.local", lines);
        }

        [Fact]
        public void GetConfigLinesWritesALoadedPasswordEncryptedAndReadsItBack()
        {
            var ini = new BAClientIni();
            // The file names the key HTTPProxyPassword and holds it encrypted; it is written back
            // as HTTPProxyPass, and reading that line into a new instance must give the plain text
            // again.
            ini.LoadSettingsFromIni(new StringReader("HTTPProxyPassword=AAAIDfXOIheEXNtEUR6JZhGWSIuae7xYPecx1tkqLwn-"));
            string line = ini.GetConfigLines().Single(l => l.StartsWith("HTTPProxyPass="));
            Assert.DoesNotContain("Pr0xy-Pass", line);
            string key = null, value = null;
            Assert.True(BAClientIni.ParseLine(line, ref key, ref value));
            var copy = new BAClientIni();
            copy.ApplyConfiguration(key, value);
            Assert.Equal("Pr0xy-Pass", copy.HTTPProxyPass);
        }

        [Fact]
        public void GetIniFilePathJoinsTheFolderOrGivesNull()
        {
            Assert.Equal(Path.Combine("base", "MSP Anywhere Console", "MSPAClient.ini"), BAClientIni.GetIniFilePath("base"));
            // A null folder gives null instead of a throw from Path.Combine.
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

        private sealed class ByteAtATimeStream : MemoryStream
        {
            public ByteAtATimeStream(byte[] bytes) : base(bytes) { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Handing back at most one byte per call makes the reader loop to fill each value.
                return base.Read(buffer, offset, Math.Min(count, 1));
            }
        }

        [Fact]
        public void ReadsAcrossPartialReadsAndThrowsWhereTheStreamEnds()
        {
            var reader = new BEBinaryReader(new ByteAtATimeStream(new byte[] { 1, 2, 3, 4, 0, 5, 6 }));
            Assert.Equal(0x01020304, reader.ReadInt32());
            // Bytes 0 and 5 give the Int16 5, which leaves one byte of the eight a double needs.
            Assert.Equal(5, reader.ReadInt16());
            Assert.Throws<EndOfStreamException>(() => reader.ReadDouble());
        }
    }

    public class BALogTests
    {
        [Fact]
        public void LinesOfTwoThreadsEachLandOnceInTheDefaultFileWithNoFolderSet()
        {
            // A fresh tag picks this run's lines out of a file that other runs also append to.
            string tag = Guid.NewGuid().ToString("N");
            Thread[] threads = Enumerable.Range(0, 2).Select(t => new Thread(() =>
            {
                for (int i = 0; i < 500; i++)
                {
                    BALog.Log(tag + " " + t + " " + i);
                }
            })).ToArray();
            Array.ForEach(threads, t => t.Start());
            Array.ForEach(threads, t => t.Join());
            string file = Path.GetFullPath("\\TCIntegratorCommClient_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            string[] lines = File.ReadAllLines(file).Where(l => l.Contains(tag)).ToArray();
            Assert.Equal(1000, lines.Length);
            // Two threads times 500 lines give 1000; all distinct means no message was lost,
            // repeated or merged with another.
            Assert.Equal(1000, lines.Distinct().Count());
        }
    }
}
