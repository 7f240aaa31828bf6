/*
 * Walks an MP4 box tree from each top-level moov through trak, mdia, minf and stbl down to stsd,
 * and for every avc1 entry plans edits that set the colour primaries, transfer and matrix fields
 * in each SPS inside avcC and in any colr box, while leaving the full-range flag as found.
 * Planning only reads the file and collects Patch records of original and new bytes, so nothing is
 * written until the whole tree parsed without error. Any edit that would change a size, or a range
 * that disagrees between SPS and colr, throws instead. Writes are then read back, and on any
 * failure the saved original bytes are written back in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelsaNor
{
    internal static class ColorMetadataNormalizer
    {
        /// <summary>
        /// Visit throws once recursion below moov goes past this level.
        /// </summary>
        private const int MaximumDepth = 8;
        private const uint MaximumSampleDescriptions = 1024;
        /// <summary>
        /// Fixed fields of an avc1 visual sample entry that come before its child boxes such as
        /// avcC and colr.
        /// </summary>
        private const int VisualSampleEntrySize = 78;
        /// <summary>
        /// Both limits are totals for the whole file: patches across all tracks, and boxes through
        /// the counter shared by every ReadBoxes call.
        /// </summary>
        private const int MaximumPatches = 4096;
        private const int MaximumBoxes = 100000;

        /// <summary>
        /// Returns false when every field already holds the target values, and true once all
        /// patches were written and read back; throws when no avcC exists, when parsing fails, or
        /// after a write failure whether or not the restore worked.
        /// </summary>
        public static bool Normalize(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("A finalized MP4 file is required.", "filePath");
            // Planning, writing and restoring all use this one handle, and FileShare.Read lets
            // other processes read but not write meanwhile.
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                List<Patch> patches = new List<Patch>();
                int configurations = 0, boxes = 0;
                // Only top-level moov boxes are searched; other top-level boxes are passed over
                // after reading just their headers.
                foreach (Box box in ReadBoxes(stream, 0, stream.Length, ref boxes)) if (box.Type == "moov") Visit(stream, box.Payload, box.End, patches, ref configurations, ref boxes, 0);
                // A file with no avcC at all throws here, unlike an already-normal file, which
                // returns false below.
                if (configurations == 0) throw new InvalidDataException("No supported AVC configuration was found.");
                if (patches.Count == 0) return false;
                // Before any write, each region must still hold the bytes the plan was built from,
                // so a mismatch aborts with the file untouched.
                foreach (Patch patch in patches) if (!Equal(ReadAt(stream, patch.Offset, patch.Before.Length), patch.Before)) throw new InvalidDataException("MP4 changed while planning color metadata.");
                try
                {
                    foreach (Patch patch in patches) { stream.Position = patch.Offset; stream.Write(patch.After, 0, patch.After.Length); }
                    // Flush(true) also asks the operating system to flush its buffers before the
                    // read-back check.
                    stream.Flush(true);
                    foreach (Patch patch in patches) if (!Equal(ReadAt(stream, patch.Offset, patch.After.Length), patch.After)) throw new IOException("Color metadata write verification failed.");
                }
                catch (Exception writeFailure)
                {
                    // Every patch is restored, including any not yet written; writing Before over
                    // unchanged bytes leaves them as they were.
                    try { for (int i = patches.Count - 1; i >= 0; i--) { Patch p = patches[i]; stream.Position = p.Offset; stream.Write(p.Before, 0, p.Before.Length); } stream.Flush(true); }
                    catch (Exception restoreFailure) { throw new InvalidDataException("Color metadata could not be restored after a write failure.", new AggregateException(writeFailure, restoreFailure)); }
                    // Reached only when the restore succeeded, with the write error kept as the
                    // inner exception.
                    throw new InvalidDataException("Color metadata was not changed; original bytes were restored.", writeFailure);
                }
                return true;
            }
        }

        /// <summary>
        /// depth counts levels below moov; only the trak, mdia, minf, stbl chain is entered, and
        /// any other child box is skipped.
        /// </summary>
        private static void Visit(FileStream stream, long start, long end, List<Patch> patches, ref int configurations, ref int boxes, int depth)
        {
            if (depth > MaximumDepth) throw new InvalidDataException("MP4 container nesting is too deep.");
            foreach (Box box in ReadBoxes(stream, start, end, ref boxes))
            {
                if (box.Type == "trak" || box.Type == "mdia" || box.Type == "minf" || box.Type == "stbl") Visit(stream, box.Payload, box.End, patches, ref configurations, ref boxes, depth + 1);
                else if (box.Type == "stsd") VisitSampleDescriptions(stream, box, patches, ref configurations, ref boxes);
            }
        }

        /// <summary>
        /// stsd is a full box: a version byte, three flag bytes and a 32-bit entry count, followed
        /// by exactly that many sample-entry boxes.
        /// </summary>
        private static void VisitSampleDescriptions(FileStream stream, Box stsd, List<Patch> patches, ref int configurations, ref int boxes)
        {
            if (stsd.End - stsd.Payload < 8) throw new InvalidDataException("Truncated sample description.");
            byte[] header = ReadAt(stream, stsd.Payload, 8);
            if (header[0] != 0) throw new InvalidDataException("Unsupported sample-description version.");
            uint count = U32(header, 4);
            if (count > MaximumSampleDescriptions) throw new InvalidDataException("Too many sample descriptions.");
            List<Box> entries = ReadBoxes(stream, stsd.Payload + 8, stsd.End, ref boxes);
            if (entries.Count != count) throw new InvalidDataException("Sample-description count does not match.");

            foreach (Box entry in entries)
            {
                // An avc3 entry aborts the whole run, while any other non-avc1 entry is ignored.
                if (entry.Type == "avc3") throw new InvalidDataException("In-band AVC parameter sets are not supported.");
                if (entry.Type != "avc1") continue;
                if (entry.End - entry.Payload < VisualSampleEntrySize) throw new InvalidDataException("Truncated AVC visual sample entry.");
                List<Box> children = ReadBoxes(stream, entry.Payload + VisualSampleEntrySize, entry.End, ref boxes);
                bool? range = null; int avcC = 0;
                // Each avcC yields the full-range flag of its SPS, and configurations counts every
                // avcC across all tracks.
                foreach (Box child in children) if (child.Type == "avcC") { bool current = PlanConfiguration(stream, child, patches); if (range != null && range.Value != current) throw new InvalidDataException("Conflicting AVC nominal ranges."); range = current; avcC++; configurations++; }
                if (avcC != 1) throw new InvalidDataException("An AVC entry must have exactly one supported configuration.");
                // colr boxes are planned after avcC so the SPS range is known; range.Value has a
                // value because exactly one avcC was found.
                foreach (Box child in children) if (child.Type == "colr") PlanColorBox(stream, child, range.Value, patches);
            }
        }

        /// <summary>
        /// avcC holds a version byte and four more header bytes, then byte 5's low five bits give
        /// the SPS count; each SPS and PPS is a 16-bit big-endian length followed by that many NAL
        /// bytes. Returns the full-range flag, which must agree across all SPS.
        /// </summary>
        private static bool PlanConfiguration(FileStream stream, Box box, List<Patch> patches)
        {
            long size = box.End - box.Payload;
            if (size < 7 || size > 1048576) throw new InvalidDataException("Unsupported AVC configuration size.");
            byte[] data = ReadAt(stream, box.Payload, (int)size);
            if (data[0] != 1) throw new InvalidDataException("Unsupported AVC configuration version.");
            int spsCount = data[5] & 0x1f;
            if (spsCount == 0) throw new InvalidDataException("The AVC configuration has no SPS.");
            int offset = 6;
            bool? range = null;
            for (int i = 0; i < spsCount; i++)
            {
                if (offset > data.Length - 2) throw new InvalidDataException("Truncated SPS length.");
                // Big-endian length: bytes 00 1A give an SPS of 26 bytes.
                int length = data[offset] << 8 | data[offset + 1]; offset += 2;
                if (length < 2 || length > data.Length - offset) throw new InvalidDataException("Truncated SPS data.");
                byte[] rbsp = new byte[length]; Buffer.BlockCopy(data, offset, rbsp, 0, length);
                bool current; byte[] changed = NormalizeSps(rbsp, out current);
                if (range != null && range.Value != current) throw new InvalidDataException("Conflicting SPS nominal ranges.");
                // box.Payload + offset is the file position of this SPS's NAL header byte, so
                // patch offsets are absolute.
                range = current; AddDifferences(box.Payload + offset, rbsp, changed, patches); offset += length;
            }
            if (offset >= data.Length) throw new InvalidDataException("Truncated PPS count.");
            int ppsCount = data[offset++];
            // PPS entries are only walked to check that they fit inside the box.
            for (int i = 0; i < ppsCount; i++)
            {
                if (offset > data.Length - 2) throw new InvalidDataException("Truncated PPS length.");
                int length = data[offset] << 8 | data[offset + 1]; offset += 2;
                if (length == 0 || length > data.Length - offset) throw new InvalidDataException("Truncated PPS data.");
                offset += length;
            }
            return range.Value;
        }

        /// <summary>
        /// Parses the SPS fields in H.264 order, discarding values up to the VUI colour
        /// description, then returns the NAL, same length as its input, with colour_primaries,
        /// transfer_characteristics and matrix_coefficients set to 1, 13 and 1, and reports
        /// video_full_range_flag through fullRange.
        /// </summary>
        private static byte[] NormalizeSps(byte[] original, out bool fullRange)
        {
            // nal_unit_type in the low five bits must be 7 (SPS) and the forbidden top bit must be
            // zero.
            if ((original[0] & 0x1f) != 7 || (original[0] & 0x80) != 0) throw new InvalidDataException("Unsupported SPS NAL header.");
            byte[] rbsp = DecodeRbsp(original);
            // The round trip must rebuild the input byte for byte, so re-encoding after the edit
            // differs only where bits were changed.
            if (!Equal(EncodeRbsp(original[0], rbsp), original)) throw new InvalidDataException("Noncanonical H.264 emulation prevention.");
            BitReader reader = new BitReader(rbsp);
            // profile_idc, the constraint-flag byte, level_idc and seq_parameter_set_id.
            uint profile = reader.Read(8); reader.Read(8); reader.Read(8); reader.UE();
            // Only these profile_idc values carry chroma format, bit depth and scaling-matrix
            // fields.
            bool chroma = profile == 100 || profile == 110 || profile == 122 || profile == 244 || profile == 44 || profile == 83 || profile == 86 || profile == 118 || profile == 128 || profile == 138 || profile == 139 || profile == 134 || profile == 135;
            if (chroma)
            {
                uint format = reader.UE(); if (format > 3) throw new InvalidDataException("Invalid chroma format.");
                // separate_colour_plane_flag exists only for chroma_format_idc 3; then come luma
                // and chroma bit depths and the transform-bypass flag.
                if (format == 3) reader.Read(1); reader.UE(); reader.UE(); reader.Read(1);
                if (reader.Read(1) != 0)
                {
                    // Chroma format 3 has 12 scaling lists, the others 8; the first six hold 16
                    // entries, the rest 64.
                    for (int i = 0; i < (format == 3 ? 12 : 8); i++)
                    {
                        if (reader.Read(1) != 0)
                        {
                            // The second modulo keeps next within 0 to 255 when a large negative
                            // delta makes the first remainder negative: last 8 and delta -1000
                            // give (8 - 1000 + 256) % 256 = -224, then (-224 + 256) % 256 = 32.
                            // Deltas stop being read once next becomes 0.
                            int last = 8, next = 8; for (int j = 0; j < (i < 6 ? 16 : 64); j++) { if (next != 0) next = (int)((((long)last + reader.SE() + 256) % 256 + 256) % 256); if (next != 0) last = next; }
                        }
                    }
                }
            }
            // log2_max_frame_num_minus4, then pic_order_cnt_type, each type having its own
            // follow-up fields.
            reader.UE(); uint order = reader.UE();
            if (order == 0) reader.UE();
            else if (order == 1) { reader.Read(1); reader.SE(); reader.SE(); uint cycle = reader.UE(); if (cycle > 256) throw new InvalidDataException("Unsupported picture-order cycle."); for (uint i = 0; i < cycle; i++) reader.SE(); }
            else if (order != 2) throw new InvalidDataException("Invalid picture-order type.");
            // max_num_ref_frames, the frame-number gaps flag, then picture width and height in
            // macroblock units.
            reader.UE(); reader.Read(1); reader.UE(); reader.UE();
            // frame_mbs_only_flag; when 0 an mb_adaptive_frame_field flag follows; then
            // direct_8x8_inference_flag.
            if (reader.Read(1) == 0) reader.Read(1); reader.Read(1);
            // Four frame-cropping offsets follow when cropping is flagged.
            if (reader.Read(1) != 0) { reader.UE(); reader.UE(); reader.UE(); reader.UE(); }
            // VUI and its colour fields must already exist, since adding them would grow the SPS,
            // which an in-place edit cannot do.
            if (reader.Read(1) == 0) throw new InvalidDataException("The SPS has no existing VUI; resizing is not supported.");
            // aspect_ratio_idc 255 is followed by an explicit 16-bit SAR width and height.
            if (reader.Read(1) != 0) { uint aspect = reader.Read(8); if (aspect == 255) { reader.Read(16); reader.Read(16); } }
            if (reader.Read(1) != 0) reader.Read(1);
            if (reader.Read(1) == 0) throw new InvalidDataException("The SPS has no existing video signal fields.");
            // video_format takes three bits; the range flag after it is read and kept unchanged.
            reader.Read(3); fullRange = reader.Read(1) != 0; if (reader.Read(1) == 0) throw new InvalidDataException("The SPS has no existing color description fields.");
            // position is the bit offset of colour_primaries; the three 8-bit fields at position,
            // +8 and +16 are usually not byte-aligned.
            int position = reader.Position; reader.Read(8); reader.Read(8); reader.Read(8);
            SetBits(rbsp, position, 1); SetBits(rbsp, position + 8, 13); SetBits(rbsp, position + 16, 1);
            byte[] encoded = EncodeRbsp(original[0], rbsp);
            // New values can create or remove a 00 00 0x run, adding or dropping an emulation byte
            // and changing the length.
            if (encoded.Length != original.Length) throw new InvalidDataException("Color metadata would resize SPS emulation prevention; file left untouched.");
            return encoded;
        }

        /// <summary>
        /// colr payload is a 4-byte ASCII type and three 16-bit big-endian values for primaries,
        /// transfer and matrix; nclx adds a byte whose top bit is full range. Bytes 4 to 9 become
        /// 00 01 00 0D 00 01, the same values written to the SPS, and the range byte is kept.
        /// </summary>
        private static void PlanColorBox(FileStream stream, Box box, bool fullRange, List<Patch> patches)
        {
            long size = box.End - box.Payload;
            if (size != 10 && size != 11) throw new InvalidDataException("Unsupported color box; file left untouched.");
            byte[] data = ReadAt(stream, box.Payload, (int)size);
            string type = System.Text.Encoding.ASCII.GetString(data, 0, 4);
            if (type != "nclx" || size != 11) { if (type != "nclc" || size != 10) throw new InvalidDataException("An ICC or unsupported color box cannot be normalized in place."); }
            if (type == "nclx" && ((data[10] & 0x80) != 0) != fullRange) throw new InvalidDataException("MP4 color range conflicts with SPS; file left untouched.");
            byte[] changed = (byte[])data.Clone(); changed[4] = 0; changed[5] = 1; changed[6] = 0; changed[7] = 13; changed[8] = 0; changed[9] = 1;
            AddDifferences(box.Payload, data, changed, patches);
        }

        /// <summary>
        /// Writes eight bits MSB first from any bit position: position 10 with value 13 (00001101)
        /// puts 000011 into the low six bits of byte 1 and 01 into the top two bits of byte 2.
        /// </summary>
        private static void SetBits(byte[] bytes, int position, byte value)
        {
            for (int i = 0; i < 8; i++) { int bit = position + i; int mask = 1 << (7 - bit % 8); bytes[bit / 8] = (byte)((bytes[bit / 8] & ~mask) | (((value >> (7 - i)) & 1) == 0 ? 0 : mask)); }
        }

        /// <summary>
        /// Drops the header byte and emulation-prevention bytes: 00 00 03 01 becomes 00 00 01. A 03
        /// after two zeros must be followed by 00 to 03, and 00 00 followed by 00, 01 or 02 throws.
        /// </summary>
        private static byte[] DecodeRbsp(byte[] nal)
        {
            List<byte> result = new List<byte>(nal.Length);
            int zeros = 0;
            for (int i = 1; i < nal.Length; i++)
            {
                byte value = nal[i];
                if (zeros >= 2 && value == 3) { if (i + 1 >= nal.Length || nal[i + 1] > 3) throw new InvalidDataException("Invalid H.264 prevention byte."); zeros = 0; continue; }
                if (zeros >= 2 && value <= 2) throw new InvalidDataException("Unescaped H.264 start-code sequence.");
                result.Add(value); zeros = value == 0 ? zeros + 1 : 0;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Puts the header back first, then inserts 03 before any byte up to 03 that follows two
        /// zeros: 00 00 01 becomes 00 00 03 01.
        /// </summary>
        private static byte[] EncodeRbsp(byte header, byte[] rbsp)
        {
            List<byte> result = new List<byte>(rbsp.Length + 8); result.Add(header); int zeros = 0;
            foreach (byte value in rbsp)
            {
                if (zeros >= 2 && value <= 3) { result.Add(3); zeros = 0; }
                result.Add(value); zeros = value == 0 ? zeros + 1 : 0;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Splits the change into runs of differing bytes: before 00 01 02 03 and after 00 09 09 03
        /// give one patch at offset + 1 of length 2.
        /// </summary>
        private static void AddDifferences(long offset, byte[] before, byte[] after, List<Patch> patches)
        {
            if (before.Length != after.Length) throw new InvalidDataException("In-place metadata size changed.");
            for (int start = 0; start < before.Length; )
            {
                if (before[start] == after[start]) { start++; continue; }
                int end = start; while (end < before.Length && before[end] != after[end]) end++;
                int length = end - start; byte[] b = new byte[length], a = new byte[length];
                Buffer.BlockCopy(before, start, b, 0, length); Buffer.BlockCopy(after, start, a, 0, length);
                patches.Add(new Patch { Offset = offset + start, Before = b, After = a });
                if (patches.Count > MaximumPatches) throw new InvalidDataException("Too many metadata edits.");
                start = end;
            }
        }

        /// <summary>
        /// Before is used both for the pre-write check and for restoring.
        /// </summary>
        private sealed class Patch { public long Offset; public byte[] Before; public byte[] After; }
        /// <summary>
        /// Payload is the first byte after the 8- or 16-byte header; End is exclusive.
        /// </summary>
        private sealed class Box { public long Start; public long Payload; public long End; public string Type; }

        // H.264 Exp-Golomb values are read from the SPS bits, not from MP4 file offsets.
        private sealed class BitReader
        {
            /// <summary>
            /// Position is a bit index, public so NormalizeSps can record where the colour fields
            /// begin.
            /// </summary>
            private readonly byte[] data; public int Position;
            public BitReader(byte[] bytes) { data = bytes; }
            /// <summary>
            /// Reads count bits MSB first and throws rather than read past the last byte.
            /// </summary>
            public uint Read(int count)
            {
                if (count < 0 || count > 32 || Position + count > data.Length * 8L) throw new InvalidDataException("Truncated H.264 SPS.");
                uint value = 0; for (int i = 0; i < count; i++) { value = (value << 1) | (uint)((data[Position / 8] >> (7 - Position % 8)) & 1); Position++; }
                return value;
            }
            /// <summary>
            /// Counts leading zeros n and returns 2^n - 1 plus the next n bits: bits 00111 give 3 +
            /// 3 = 6.
            /// </summary>
            public uint UE() { int zeros = 0; while (Read(1) == 0) if (++zeros > 30) throw new InvalidDataException("Invalid H.264 Exp-Golomb value."); return (uint)((1 << zeros) - 1) + (zeros == 0 ? 0u : Read(zeros)); }
            /// <summary>
            /// Odd codes map to positive values, even ones to negative: 3 gives 2, 4 gives -2.
            /// </summary>
            public int SE() { uint k = UE(); return (k & 1) == 0 ? -(int)(k / 2) : (int)((k + 1) / 2); }
        }

        /// <summary>
        /// Lists consecutive boxes between start and end without descending into them; every box
        /// must fit before end.
        /// </summary>
        private static List<Box> ReadBoxes(FileStream stream, long start, long end, ref int boxCount)
        {
            List<Box> result = new List<Box>();
            if (start < 0 || end < start || end > stream.Length) throw new InvalidDataException("Invalid MP4 bounds.");
            for (long offset = start; offset < end; )
            {
                if (end - offset < 8 || ++boxCount > MaximumBoxes) throw new InvalidDataException("Invalid MP4 box sequence.");
                byte[] header = ReadAt(stream, offset, 8); ulong size = U32(header, 0); int headerBytes = 8;
                // Size 1 means a 64-bit size follows, making the header 16 bytes; size 0 means the
                // box runs to the container's end.
                if (size == 1) { if (end - offset < 16) throw new InvalidDataException("Truncated extended MP4 box."); byte[] extended = ReadAt(stream, offset + 8, 8); size = ((ulong)U32(extended, 0) << 32) | U32(extended, 4); headerBytes = 16; }
                else if (size == 0) size = (ulong)(end - offset);
                if (size < (ulong)headerBytes || size > (ulong)(end - offset)) throw new InvalidDataException("MP4 box exceeds container.");
                long boxEnd = offset + (long)size; result.Add(new Box { Start = offset, Payload = offset + headerBytes, End = boxEnd, Type = System.Text.Encoding.ASCII.GetString(header, 4, 4) }); offset = boxEnd;
            }
            return result;
        }

        /// <summary>
        /// The bounds check is written as offset &gt; Length - count to avoid overflow, and reading
        /// loops because Read may return fewer bytes.
        /// </summary>
        private static byte[] ReadAt(FileStream stream, long offset, int count)
        {
            if (offset < 0 || count < 0 || offset > stream.Length - count) throw new InvalidDataException("Metadata read exceeds file.");
            stream.Position = offset; byte[] data = new byte[count]; int done = 0;
            while (done < count) { int read = stream.Read(data, done, count - done); if (read == 0) throw new EndOfStreamException(); done += read; }
            return data;
        }

        /// <summary>
        /// Big-endian: bytes 00 00 00 18 give 24.
        /// </summary>
        private static uint U32(byte[] data, int offset) { return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]); }
        private static bool Equal(byte[] a, byte[] b) { if (a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }
    }
}
