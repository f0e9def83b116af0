/*
 * Checks how DicomFile reads and writes files built by Dcm. It covers round trips through Save in
 * several transfer syntaxes, nested undefined-length data, truncated input, detecting DICOM among
 * other files, and ValueCodec's number and tag conversion. It also checks that writing Chinese
 * text into a file with no declared character set adds one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace DicomTagTool.Tests
{
    public class DicomFileTests
    {
        const uint Rows = 0x00280010;
        const uint ReferencedSeriesSequence = 0x00081115;

        // 三种传输语法：读出的值与另存后再读出的值一致，语法不变
        [Theory]
        [InlineData(Dcm.ImplicitLE)]
        [InlineData(Dcm.ExplicitBE)]
        [InlineData(Dcm.DeflatedLE)]
        public void TransferSyntaxKeepsValuesThroughSave(string ts)
        {
            // Explicit big endian is the only case that needs big-endian value bytes, so the US
            // value is encoded to match.
            bool big = ts == Dcm.ExplicitBE;
            byte[] bytes = Dcm.File(ts, Dcm.El(ts, Tg.PatientName, "PN", Dcm.Text("PN", "WANG^LI")),
                                        Dcm.El(ts, Rows, "US", Dcm.U16(512, big)));
            DicomFile f = DicomFile.Parse(bytes);
            // g is a fresh parse of f's saved bytes. The loop runs the same asserts on both,
            // showing that Save keeps the syntax flags, the VR and the values.
            DicomFile g = DicomFile.Parse(f.Save());
            foreach (DicomFile x in new[] { f, g })
            {
                Assert.Equal(ts == Dcm.ImplicitLE, !x.ExplicitVR);
                Assert.Equal(big, x.BigEndian);
                Assert.Equal(ts == Dcm.DeflatedLE, x.Deflated);
                Assert.Equal("WANG^LI", Dcm.Value(x, Tg.PatientName));
                Assert.Equal("US", x.Dataset.Get(Rows).VR);
                Assert.Equal("512", Dcm.Value(x, Rows));
            }
        }

        [Fact]
        public void UndefinedLengthSequenceAndEncapsulatedPixelDataSurviveSave()
        {
            // The encapsulated pixel data holds an empty first item and then one 4-byte fragment.
            // These raw bytes must come back unchanged in Encapsulated.
            byte[] fragments = Dcm.Cat(Dcm.Mark(Tg.Item, 0), Dcm.Mark(Tg.Item, 4), new byte[] { 1, 2, 3, 4 });
            byte[] bytes = Dcm.File(Dcm.ExplicitLE,
                Dcm.Undefined(ReferencedSeriesSequence, "SQ"), Dcm.Mark(Tg.Item, 0xFFFFFFFF),
                Dcm.E(Tg.SeriesInstanceUID, "UI", "1.2.3"), Dcm.Mark(Tg.ItemDelimitation, 0), Dcm.Mark(Tg.SequenceDelimitation, 0),
                Dcm.E(Tg.PatientName, "PN", "WANG^LI"),
                Dcm.Undefined(Tg.PixelData, "OB"), fragments, Dcm.Mark(Tg.SequenceDelimitation, 0));
            // Parse, save and parse again, so the asserts check what Save wrote.
            DicomFile g = DicomFile.Parse(DicomFile.Parse(bytes).Save());
            DicomElement sq = g.Dataset.Get(ReferencedSeriesSequence);
            // The sequence keeps its undefined length through the round trip, with its one item
            // and nested UID intact.
            Assert.True(sq.Undefined);
            Assert.Single(sq.Items);
            Assert.Equal("1.2.3", Dcm.Value(g, Tg.SeriesInstanceUID, sq.Items[0].Dataset));
            Assert.Equal("WANG^LI", Dcm.Value(g, Tg.PatientName));
            Assert.Equal(fragments, g.Dataset.Get(Tg.PixelData).Encapsulated);
        }

        [Fact]
        public void TruncatedElementRaisesParseException()
        {
            byte[] whole = Dcm.File(Dcm.ExplicitLE, Dcm.E(Tg.PatientID, "LO", new string('A', 100)));
            // The 100-byte value of the last element ends the file. Cutting 96 bytes leaves 4
            // bytes of it, so its declared length points past the end.
            byte[] cut = new byte[whole.Length - 96];
            Array.Copy(whole, cut, cut.Length);
            Assert.Throws<DicomParseException>(() => DicomFile.Parse(cut));
        }

        [Fact]
        public void TextFileIsNotTakenForDicom()
        {
            string dir = Dcm.NewDir();
            try
            {
                string txt = Path.Combine(dir, "readme.txt");
                File.WriteAllText(txt, "this is a plain text file, not an image at all");
                Assert.False(DicomFile.LooksLikeDicom(txt));
                // By contrast, a file from Dcm.File, with preamble and magic word, is recognized.
                Assert.True(DicomFile.LooksLikeDicom(Dcm.Write(dir, "a.dcm", Dcm.File(Dcm.ExplicitLE, Dcm.E(Tg.PatientID, "LO", "P1")))));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ValueCodecEncodesAndShowsNumbersAndRefusesText()
        {
            Encoding ascii = Encoding.ASCII;
            // US 512 is 0x0200: the little-endian call gives 00 02 and the big-endian call gives
            // 02 00.
            Assert.Equal(new byte[] { 0x00, 0x02 }, ValueCodec.Encode("US", "512", ascii, false));
            Assert.Equal(new byte[] { 0x02, 0x00 }, ValueCodec.Encode("US", "512", ascii, true));
            // Multiple values are separated by a backslash; the FD pair round-trips through
            // encoding and display in big endian.
            var fd = new DicomElement { VR = "FD", Value = ValueCodec.Encode("FD", "1.5\\-2.25", ascii, true) };
            Assert.Equal("1.5\\-2.25", ValueCodec.Display(fd, ascii, true));
            var at = new DicomElement { VR = "AT", Value = ValueCodec.Encode("AT", "(0010,0020)", ascii, false) };
            // AT stores group and element as two little-endian 16-bit values, so (0010,0020)
            // becomes 10 00 20 00.
            Assert.Equal(new byte[] { 0x10, 0x00, 0x20, 0x00 }, at.Value);
            Assert.Equal("(0010,0020)", ValueCodec.Display(at, ascii, false));
            // Text that is not a number makes Encode throw for a numeric VR.
            Assert.Throws<InvalidOperationException>(() => ValueCodec.Encode("US", "abc", ascii, false));
        }

        // 写入中文而文件没有声明字符集：补上 GB18030，另存后读回原文
        [Fact]
        public void ChineseValueAddsGb18030CharacterSet()
        {
            DicomFile f = DicomFile.Parse(Dcm.File(Dcm.ExplicitLE, Dcm.E(Tg.PatientName, "PN", "WANG^LI")));
            var rules = new List<TagRule> { new TagRule { Tag = Tg.PatientName, Action = RuleAction.Set, Value = "王力" } };
            // The single Set rule is counted once, and f is saved afterwards so the added
            // character set is checked in the written bytes.
            Assert.Equal(1, TagEditor.ApplyRules(f, rules, false, new List<string>()));
            DicomFile g = DicomFile.Parse(f.Save());
            Assert.Equal("GB18030", Dcm.Value(g, Tg.SpecificCharacterSet));
            Assert.Equal("王力", Dcm.Value(g, Tg.PatientName));
        }
    }
}
