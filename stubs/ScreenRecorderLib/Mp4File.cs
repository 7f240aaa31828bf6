/*
 * Part of the ScreenRecorderLib stand-in. Writes the smallest MP4 that names an H.264 stream: ftyp,
 * then moov/trak/mdia/minf/stbl/stsd with one avc1 sample entry whose avcC holds one SPS and one
 * PPS, and no frames. The SPS carries the profile, frame size and frame rate, and a VUI colour
 * description of BT.709 primaries, transfer and matrix in limited range.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ScreenRecorderLib
{
    internal static class Mp4File
    {
        /// <summary>
        /// level_idc 4.2, enough for 1080p at 60 frames per second.
        /// </summary>
        private const byte Level = 42;
        private const int VisualSampleEntrySize = 78;

        public static void Write(string path, RecorderOptions options)
        {
            int width = (int)options.OutputOptions.OutputFrameSize.Width;
            int height = (int)options.OutputOptions.OutputFrameSize.Height;
            byte profile = (byte)options.VideoEncoderOptions.Encoder.EncoderProfile;
            byte[] sps = SequenceParameterSet(profile, width, height, options.VideoEncoderOptions.Framerate);
            byte[] pps = PictureParameterSet();
            byte[] avcC = Concat(new byte[] { 1, profile, 0, Level, 0xFF, 0xE1 }, U16(sps.Length), sps, new byte[] { 1 }, U16(pps.Length), pps);

            byte[] entry = new byte[VisualSampleEntrySize];
            entry[7] = 1; // data_reference_index
            Buffer(entry, 24, U16(width));
            Buffer(entry, 26, U16(height));
            Buffer(entry, 28, new byte[] { 0, 0x48, 0, 0 }); // 72 dpi horizontally
            Buffer(entry, 32, new byte[] { 0, 0x48, 0, 0 }); // and vertically
            entry[41] = 1; // frame_count
            entry[75] = 0x18; // depth
            entry[76] = 0xFF; entry[77] = 0xFF; // pre_defined -1

            byte[] stsd = Box("stsd", new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 }, Box("avc1", entry, Box("avcC", avcC)));
            byte[] moov = Box("moov", Box("trak", Box("mdia", Box("minf", Box("stbl", stsd)))));
            byte[] ftyp = Box("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[] { 0, 0, 2, 0 }, Encoding.ASCII.GetBytes("isomavc1mp41"));
            File.WriteAllBytes(path, Concat(ftyp, moov));
        }

        /// <summary>
        /// Picture order type 0, one reference frame, frame coding only; a size that is not a
        /// multiple of 16 is cropped on the right and bottom in 2-pixel units. The frame rate is
        /// time_scale / (2 * num_units_in_tick) with a tick of 1.
        /// </summary>
        private static byte[] SequenceParameterSet(byte profile, int width, int height, int framerate)
        {
            BitWriter bits = new BitWriter();
            bits.Write(profile, 8); bits.Write(0, 8); bits.Write(Level, 8);
            bits.UE(0); // seq_parameter_set_id
            bits.UE(0); // log2_max_frame_num_minus4
            bits.UE(0); // pic_order_cnt_type
            bits.UE(0); // log2_max_pic_order_cnt_lsb_minus4
            bits.UE(1); // max_num_ref_frames
            bits.Write(0, 1);
            int columns = (width + 15) / 16, rows = (height + 15) / 16;
            bits.UE((uint)columns - 1); bits.UE((uint)rows - 1);
            bits.Write(1, 1); // frame_mbs_only_flag
            bits.Write(1, 1); // direct_8x8_inference_flag
            uint cropRight = (uint)(columns * 16 - width) / 2, cropBottom = (uint)(rows * 16 - height) / 2;
            bits.Write(cropRight != 0 || cropBottom != 0 ? 1u : 0u, 1);
            if (cropRight != 0 || cropBottom != 0) { bits.UE(0); bits.UE(cropRight); bits.UE(0); bits.UE(cropBottom); }
            bits.Write(1, 1); // vui_parameters_present_flag
            bits.Write(0, 1); // aspect_ratio_info_present_flag
            bits.Write(0, 1); // overscan_info_present_flag
            bits.Write(1, 1); // video_signal_type_present_flag
            bits.Write(5, 3); // video_format: unspecified
            bits.Write(0, 1); // video_full_range_flag: limited
            bits.Write(1, 1); // colour_description_present_flag
            bits.Write(1, 8); bits.Write(1, 8); bits.Write(1, 8);
            bits.Write(0, 1); // chroma_loc_info_present_flag
            bits.Write(1, 1); // timing_info_present_flag
            bits.Write(1, 32); bits.Write((uint)framerate * 2, 32); bits.Write(1, 1);
            bits.Write(0, 4); // no HRD, picture structure or bitstream restriction
            return Escape(0x67, bits.Finish());
        }

        /// <summary>
        /// Ids 0, CAVLC, one slice group, one reference index per list, no weighted prediction,
        /// QP 26, deblocking control present.
        /// </summary>
        private static byte[] PictureParameterSet()
        {
            BitWriter bits = new BitWriter();
            bits.UE(0); bits.UE(0); bits.Write(0, 2); bits.UE(0); bits.UE(0); bits.UE(0); bits.Write(0, 3);
            bits.UE(0); bits.UE(0); bits.UE(0); // pic_init_qp, pic_init_qs and chroma_qp_index_offset of 0
            bits.Write(4, 3);
            return Escape(0x68, bits.Finish());
        }

        /// <summary>
        /// Prefixes the NAL header and inserts an emulation-prevention 03 before any byte up to 03
        /// that follows two zero bytes.
        /// </summary>
        private static byte[] Escape(byte header, byte[] rbsp)
        {
            List<byte> nal = new List<byte> { header };
            int zeros = 0;
            foreach (byte value in rbsp)
            {
                if (zeros == 2 && value <= 3) { nal.Add(3); zeros = 0; }
                nal.Add(value);
                zeros = value == 0 ? zeros + 1 : 0;
            }
            return nal.ToArray();
        }

        private static byte[] Box(string type, params byte[][] parts)
        {
            byte[] payload = Concat(parts);
            byte[] size = { (byte)((payload.Length + 8) >> 24), (byte)((payload.Length + 8) >> 16), (byte)((payload.Length + 8) >> 8), (byte)(payload.Length + 8) };
            return Concat(size, Encoding.ASCII.GetBytes(type), payload);
        }

        private static byte[] U16(int value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        private static void Buffer(byte[] target, int offset, byte[] value)
        {
            System.Buffer.BlockCopy(value, 0, target, offset, value.Length);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream stream = new MemoryStream();
            foreach (byte[] part in parts) stream.Write(part, 0, part.Length);
            return stream.ToArray();
        }

        /// <summary>
        /// Writes bits MSB first; Finish appends the RBSP stop bit and pads to a whole byte.
        /// </summary>
        private sealed class BitWriter
        {
            private readonly List<byte> _bytes = new List<byte>();
            private int _count;

            public void Write(uint value, int count)
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    if (_count % 8 == 0) _bytes.Add(0);
                    if (((value >> i) & 1) != 0) _bytes[_bytes.Count - 1] |= (byte)(0x80 >> (_count % 8));
                    _count++;
                }
            }

            /// <summary>
            /// Exp-Golomb: value + 1 in binary, after as many zeros as it has bits less one.
            /// </summary>
            public void UE(uint value)
            {
                int length = 0;
                for (ulong code = (ulong)value + 1; code > 1; code >>= 1) length++;
                Write(0, length);
                Write(value + 1, length + 1);
            }

            public byte[] Finish()
            {
                Write(1, 1);
                return _bytes.ToArray();
            }
        }
    }
}
