/*
 * Runs ClsChameleon against a driver that treats each folder under the path in FTD2XX_BOARDS as an
 * attached board. The board's rx file holds the text the board sends, and tx collects what the
 * wrapper writes. The constructor points the variable at a fresh folder and refreshes the static
 * list, and Dispose closes every listed board before deleting that folder. Each test attaches
 * boards with AddBoard, refreshes and opens them, then checks tx or the decoded reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;

namespace WrapperChameleon.Tests
{
    /// <summary>
    /// Jobs 1 to 7 through ClsChameleon as a caller uses it, against the stand-in driver in
    /// stubs/. Each test makes its own boards folder; the board list is static, so the tests run
    /// one at a time (xunit.runner.json).
    /// </summary>
    public class ClsChameleonTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder for each test instance, so boards from another test cannot show up
        /// here.
        /// </summary>
        private readonly string m_Boards = Path.Combine(Path.GetTempPath(), "boards-" + Guid.NewGuid().ToString("N"));

        public ClsChameleonTests()
        {
            Directory.CreateDirectory(m_Boards);
            Environment.SetEnvironmentVariable("FTD2XX_BOARDS", m_Boards);
            // Refreshing against the still-empty folder drops boards left in the static list by
            // the previous test.
            ClsChameleon.RefreshList();
        }

        public void Dispose()
        {
            // Closing first releases the driver handles held on this test's boards before their
            // folders are removed.
            foreach (ClsChameleon cham in ClsChameleon.m_ListCham)
                cham.Close();
            Directory.Delete(m_Boards, true);
        }

        private void AddBoard(string pSerial, string pRx = "")
        {
            Directory.CreateDirectory(Path.Combine(m_Boards, pSerial));
            // An empty rx means the board has nothing to send.
            File.WriteAllText(Path.Combine(m_Boards, pSerial, "rx"), pRx);
        }

        /// <summary>
        /// Returns everything written since the board was opened, starting with the eleven pin
        /// setup lines that Open writes.
        /// </summary>
        private string Tx(string pSerial)
        {
            return File.ReadAllText(Path.Combine(m_Boards, pSerial, "tx"));
        }

        /// <summary>Attaches one board with the given reply text and opens it.</summary>
        private ClsChameleon OpenBoard(string pRx)
        {
            AddBoard("A1", pRx);
            // Single throws unless exactly one board is listed, which holds because the folder
            // started empty.
            ClsChameleon cham = ClsChameleon.RefreshList().Single();
            cham.Open();
            return cham;
        }

        [Fact]
        public void RefreshListAppendsKeepsAndDrops()
        {
            AddBoard("B2");
            ClsChameleon b2 = ClsChameleon.RefreshList().Single();
            Assert.Equal("B2", b2.Serial);
            Assert.Equal("B2", b2.NomDevice);
            Assert.Equal(0, b2.Index);

            AddBoard("A1");
            b2.Open();
            var list = ClsChameleon.RefreshList();
            // B2 stays first even though A1 sorts before it: a refresh appends new boards, and it
            // keeps the existing object together with its open state.
            Assert.Equal(new[] { "B2", "A1" }, list.Select(c => c.Serial));
            Assert.Same(b2, list[0]);
            Assert.True(b2.IsOpen);
            Assert.Equal(1, list[1].Index);

            // Removing the folder detaches B2, so the next refresh drops it and only A1 remains.
            Directory.Delete(Path.Combine(m_Boards, "B2"), true);
            Assert.Equal(new[] { "A1" }, ClsChameleon.RefreshList().Select(c => c.Serial));
        }

        [Fact]
        public void OpenSetsPinsAsInputsAndReadsVersions()
        {
            ClsChameleon cham = OpenBoard("");
            Assert.True(cham.IsOpen);
            Assert.NotNull(cham.Datas);
            Assert.NotEqual(0, cham.VersionDriver);
            Assert.NotEqual(0, cham.VersionLibrary);
            // Eleven lines in order, from pin 1 inp to pin 11 inp.
            string expected = string.Concat(Enumerable.Range(1, 11).Select(i => "pin " + i + " inp\n"));
            Assert.Equal(expected, Tx("A1"));
        }

        [Fact]
        public void OpenOfASerialNotAttachedStaysClosed()
        {
            // A serial that matches no folder makes Open fail without throwing, so the object
            // stays closed and has no data.
            ClsChameleon cham = new ClsChameleon { Serial = "NONE" };
            cham.Open();
            Assert.False(cham.IsOpen);
            Assert.Null(cham.Datas);
        }

        [Fact]
        public void ReopenClosesFirstAndReadsFromTheStart()
        {
            ClsChameleon cham = OpenBoard("pin 3 1\n");
            uint first = cham.HandleChameleon;
            // The line is consumed before the reopen, so the read at the end shows whether reading
            // restarts from the beginning.
            Assert.Equal(2, cham.Read().m_NumPin);
            cham.Open();
            // The stand-in hands out the lowest free handle: the same one only if the old was
            // released before the new open.
            Assert.Equal(first, cham.HandleChameleon);
            Assert.Equal(2, cham.Read().m_NumPin);
        }

        [Fact]
        public void CloseReleasesTheHandle()
        {
            ClsChameleon cham = OpenBoard("pin 3 1\n");
            uint handle = cham.HandleChameleon;
            cham.Close();
            Assert.False(cham.IsOpen);
            Assert.Null(cham.Datas);
            int pending = 0, tx = 0, events = 0;
            // After Close the driver rejects the old handle number.
            Assert.Equal(chamEnumError.FT_INVALID_HANDLE, Chameleon.FT_GetStatus(handle, ref pending, ref tx, ref events));
        }

        [Fact]
        public void SendWritesTheFormattedCommandAndNewline()
        {
            ClsChameleon cham = OpenBoard("");
            // The format and its arguments expand to out 4 1, which is written after Open's setup
            // lines.
            Assert.Equal(1, cham.Send("out {0} {1}", 4, 1));
            Assert.EndsWith("pin 11 inp\nout 4 1\n", Tx("A1"));
        }

        [Fact]
        public void CountByteToReadGivesThePendingBytes()
        {
            ClsChameleon cham = OpenBoard("pin 3 1\nadc 2 512\n");
            // Both lines are pending: pin 3 1 plus its newline is 8 bytes and adc 2 512 plus its
            // newline is 10, giving 18.
            Assert.Equal(18, cham.CountByteToRead());
        }

        [Fact]
        public void ReadDecodesOneLineEachCall()
        {
            ClsChameleon cham = OpenBoard("pin 3 1\nadc 2 512\n");
            ClsChamData pin = cham.Read();
            Assert.Equal(ClsChamData.TypeData.pin, pin.m_type);
            // Board pin 3 comes back as 2 and ADC 2 as 1, so numbers on the wire are one-based and
            // m_NumPin is zero-based.
            Assert.Equal(2, pin.m_NumPin);
            Assert.Equal(1, pin.m_Value);
            ClsChamData adc = cham.Read();
            Assert.Equal(ClsChamData.TypeData.adc, adc.m_type);
            Assert.Equal(1, adc.m_NumPin);
            Assert.Equal(512, adc.m_Value);
            Assert.Null(cham.Read());
        }

        [Fact]
        public void ReadDropsUnknownAndMalformedLines()
        {
            ClsChameleon cham = OpenBoard("hello board\npin x 1\nadc 1 2 3\nadc 5 7\n");
            // Each Read consumes one line: an unknown word gives null, pin x gives a result typed
            // unk, three numbers after adc give null, and adc 5 7 decodes with value 7.
            Assert.Null(cham.Read());
            Assert.Equal(ClsChamData.TypeData.unk, cham.Read().m_type);
            Assert.Null(cham.Read());
            Assert.Equal(7, cham.Read().m_Value);
        }

        [Fact]
        public void ReadWaitsForTheNewline()
        {
            ClsChameleon cham = OpenBoard("pin 3 ");
            // A partial line without its newline stays pending, so Read gives null until the rest
            // is appended.
            Assert.Null(cham.Read());
            File.AppendAllText(Path.Combine(m_Boards, "A1", "rx"), "0\n");
            ClsChamData data = cham.Read();
            Assert.Equal(2, data.m_NumPin);
            Assert.Equal(0, data.m_Value);
        }

        [Fact]
        public void XmlKeepsNomDeviceAlone()
        {
            ClsChameleon cham = new ClsChameleon { Serial = "A1", Index = 3, NomDevice = "bench" };
            XmlSerializer serializer = new XmlSerializer(typeof(ClsChameleon));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, cham);
            string xml = writer.ToString();
            // Only NomDevice is written to the XML, so Serial and Index are lost in a round trip.
            Assert.Contains("<NomDevice>bench</NomDevice>", xml);
            Assert.DoesNotContain("Serial", xml);
            Assert.DoesNotContain("Index", xml);
            ClsChameleon back = (ClsChameleon)serializer.Deserialize(new StringReader(xml));
            Assert.Equal("bench", back.NomDevice);
            Assert.Null(back.Serial);
        }
    }
}
