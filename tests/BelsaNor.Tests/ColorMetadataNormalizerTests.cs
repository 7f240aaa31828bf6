/*
 * Runs ColorMetadataNormalizer.Normalize on MP4 files built in memory and written to a temp file.
 * The success case expects the colour fields to be rewritten in both the SPS and the colr box.
 * Each failure case expects InvalidDataException and a file that is unchanged byte for byte. Sps
 * writes an H.264 sequence parameter set bit by bit through Bits, then escapes it and prefixes the
 * NAL header. Entry puts it in avcC next to a fixed PPS, and Mp4 and Box nest everything with
 * big-endian sizes. Each test instance owns one temp file, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace BelsaNor.Tests
{
    /// <summary>
    /// Builds small MP4 files: ftyp, then moov/trak/mdia/minf/stbl/stsd with the given sample
    /// entries, where an avc1 or avc3 entry holds one SPS and one PPS in avcC and an optional colr.
    /// </summary>
    public sealed class ColorMetadataNormalizerTests : IDisposable
    {
        private readonly string _path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_path);
        }

        /// <summary>
        /// The High-profile SPS takes the chroma, scaling-list and picture-order type 1 branches,
        /// so a misread field would move the patch away from the colour description.
        /// </summary>
        [Fact]
        public void HighProfileSpsAndNclxBoxArePatchedWithTheirRangeKept()
        {
            File.WriteAllBytes(_path, Mp4(Entry("avc1", Sps(true, true, 1, 1, 1), Colr(1, 1, 1, true))));
            Assert.True(ColorMetadataNormalizer.Normalize(_path));
            // Only the transfer value changes, from 1 to 13, in both places. The full-range bits
            // stay set, and the rest of the file must match exactly.
            Assert.Equal(Mp4(Entry("avc1", Sps(true, true, 1, 13, 1), Colr(1, 13, 1, true))), File.ReadAllBytes(_path));
        }

        [Theory]
        [InlineData("conflicting ranges")]
        [InlineData("avc3")]
        [InlineData("no avcC")]
        [InlineData("emulation resize")]
        public void UnsupportedFilesThrowAndStayUntouched(string kind)
        {
            // Each case relies on something specific. "conflicting ranges" pairs a limited-range
            // SPS with a full-range colr. "avc3" uses that entry type without colr. "no avcC" has
            // an stsd with zero entries. "emulation resize" puts zero colour values into the SPS.
            byte[] original =
                kind == "conflicting ranges" ? Mp4(Entry("avc1", Sps(false, false, 1, 1, 1), Colr(1, 1, 1, true)))
                : kind == "avc3" ? Mp4(Entry("avc3", Sps(false, false, 1, 1, 1), null))
                : kind == "no avcC" ? Mp4()
                : Mp4(Entry("avc1", Sps(false, false, 0, 0, 0), null));
            File.WriteAllBytes(_path, original);
            Assert.Throws<InvalidDataException>(() => ColorMetadataNormalizer.Normalize(_path));
            Assert.Equal(original, File.ReadAllBytes(_path));
        }

        private static byte[] Sps(bool high, bool fullRange, int primaries, int transfer, int matrix)
        {
            Bits bits = new Bits();
            // The fields are profile_idc (100 High, 77 Main), the constraint flags, level_idc 40,
            // and seq_parameter_set_id 0.
            bits.U(high ? 100 : 77, 8); bits.U(0, 8); bits.U(40, 8); bits.UE(0);
            if (high)
            {
                // The fields are chroma_format_idc 1, both bit-depth offsets 0, and the
                // transform-bypass flag 0. With chroma_format_idc not 3, eight scaling-list flags
                // follow.
                bits.UE(1); bits.UE(0); bits.UE(0); bits.U(0, 1);
                // Scaling matrix present: list 0 with 16 deltas, list 6 ended by its first delta.
                bits.U(1, 1);
                for (int i = 0; i < 8; i++)
                {
                    bits.U(i == 0 || i == 6 ? 1 : 0, 1);
                    // In list 0 the first delta takes the scale from 8 to 13, and later deltas of
                    // -1, 0 or 1 never reach 0, so all 16 are read. In list 6, -8 takes the scale
                    // from 8 to 0, which ends the list at once.
                    if (i == 0) for (int j = 0; j < 16; j++) bits.SE(j == 0 ? 5 : j % 3 - 1);
                    if (i == 6) bits.SE(-8);
                }
            }
            // The first value is log2_max_frame_num_minus4. High then uses picture-order type 1
            // with two offsets and a two-entry cycle, and Main uses type 0 with an lsb size.
            bits.UE(0);
            if (high) { bits.UE(1); bits.U(0, 1); bits.SE(-1); bits.SE(2); bits.UE(2); bits.SE(1); bits.SE(-3); }
            else { bits.UE(0); bits.UE(2); }
            // The fields are one reference frame, no frame-num gaps, and widths of 120 and 68
            // macroblocks, i.e. 1920 by 1088. Frame-only coding is set, as is direct 8x8
            // inference.
            bits.UE(1); bits.U(0, 1); bits.UE(119); bits.UE(67); bits.U(1, 1); bits.U(1, 1);
            // Cropping is on, and bottom crop 4 is counted in two-row units for 4:2:0 frame
            // coding, so it trims 8 rows to give 1080.
            bits.U(1, 1); bits.UE(0); bits.UE(0); bits.UE(0); bits.UE(4);
            // VUI is present with aspect_ratio_idc 255, so an explicit 1:1 sample aspect follows,
            // and no overscan info.
            bits.U(1, 1); bits.U(1, 1); bits.U(255, 8); bits.U(1, 16); bits.U(1, 16); bits.U(0, 1);
            // The fields are video signal type present, video_format 5, the full-range flag, and
            // colour description present.
            bits.U(1, 1); bits.U(5, 3); bits.U(fullRange ? 1 : 0, 1); bits.U(1, 1);
            bits.U(primaries, 8); bits.U(transfer, 8); bits.U(matrix, 8);
            // Six zero flags follow: chroma location, timing, both HRDs, pic_struct and bitstream
            // restriction. The final 1 is the RBSP stop bit.
            bits.U(0, 6); bits.U(1, 1);
            List<byte> nal = new List<byte> { 0x67 };
            int zeros = 0;
            foreach (byte value in bits.Bytes)
            {
                // After two zero bytes, any byte of 0 to 3 gets a 0x03 inserted before it. With
                // zero colour values this adds bytes, which is what the "emulation resize" case
                // needs.
                if (zeros == 2 && value <= 3) { nal.Add(3); zeros = 0; }
                nal.Add(value);
                zeros = value == 0 ? zeros + 1 : 0;
            }
            return nal.ToArray();
        }

        private static byte[] Colr(int primaries, int transfer, int matrix, bool fullRange)
        {
            return Box("colr", Encoding.ASCII.GetBytes("nclx"), new byte[] { 0, (byte)primaries, 0, (byte)transfer, 0, (byte)matrix, (byte)(fullRange ? 0x80 : 0) });
        }

        private static byte[] Entry(string type, byte[] sps, byte[] colr)
        {
            byte[] pps = { 0x68, 0xCE, 0x38, 0x80 };
            // The avcC starts with version 1, the profile copied from the SPS, compatibility 0 and
            // level 40. 0xFF sets 4-byte NAL lengths, and 0xE1 declares one SPS. Lengths are
            // written in two bytes with only the low byte set, so the SPS and PPS must stay under
            // 256 bytes.
            byte[] avcC = Box("avcC", new byte[] { 1, sps[1], 0, 40, 0xFF, 0xE1, 0, (byte)sps.Length }, sps, new byte[] { 1, 0, (byte)pps.Length }, pps);
            // The 78 zero bytes fill the fixed visual sample entry fields that precede the child
            // boxes.
            return Box(type, new byte[78], avcC, colr ?? new byte[0]);
        }

        private static byte[] Mp4(params byte[][] entries)
        {
            // stsd is a full box: four zero bytes of version and flags, then a four-byte entry
            // count in which only the low byte is set.
            byte[] stsd = Box("stsd", new byte[] { 0, 0, 0, 0, 0, 0, 0, (byte)entries.Length }, Concat(entries));
            return Concat(Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\0\0")), Box("moov", Box("trak", Box("mdia", Box("minf", Box("stbl", stsd))))));
        }

        private static byte[] Box(string type, params byte[][] parts)
        {
            byte[] payload = Concat(parts);
            // The 32-bit size counts the 8-byte size-and-type header as well as the payload.
            int size = payload.Length + 8;
            return Concat(new byte[] { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size }, Encoding.ASCII.GetBytes(type), payload);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream stream = new MemoryStream();
            foreach (byte[] part in parts) stream.Write(part, 0, part.Length);
            return stream.ToArray();
        }

        private sealed class Bits
        {
            public readonly List<byte> Bytes = new List<byte>();
            private int _count;

            public void U(int value, int count)
            {
                // Bits go out most significant first. A new zero byte is appended whenever the bit
                // position reaches a byte boundary.
                for (int i = count - 1; i >= 0; i--, _count++)
                {
                    if (_count % 8 == 0) Bytes.Add(0);
                    if (((value >> i) & 1) != 0) Bytes[Bytes.Count - 1] |= (byte)(0x80 >> (_count % 8));
                }
            }

            public void UE(int value)
            {
                int length = 0;
                while ((value + 1) >> (length + 1) != 0) length++;
                U(0, length);
                U(value + 1, length + 1);
            }

            public void SE(int value)
            {
                // Signed Exp-Golomb maps positive k to 2k - 1 and zero or negative k to -2k. So 5
                // becomes 9 and -8 becomes 16.
                UE(value > 0 ? value * 2 - 1 : -value * 2);
            }
        }
    }
}
