/*
 * Builds the MSE/HLS codecs string for H.264 and HEVC from decoder configuration bytes. It accepts
 * either a configuration record (first byte 1) or an Annex B byte stream, which it splits into NAL
 * units to find the sequence parameter set. For HEVC it gathers the twelve profile-tier-level
 * bytes, unescaping them first when they come from a raw parameter set, and formats them into the
 * dotted hvc1 form. FromInit instead scans a finished init segment for the avcC box and returns an
 * avc1 string, or null when none is found.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

namespace ObdeNix.ALPR.WebServer.Playback.Domain
{
    // The MSE codec parameter is derived from the source's own parameter sets rather
    // than hard-coded, so levels and profiles that differ between cameras still play
    // as remuxes.
    public static class CodecString
    {
        /// <summary>
        /// Returns null when extradata is null or shorter than four bytes, and for any codec other
        /// than the exact strings h264 and hevc, so callers must handle a null result.
        /// </summary>
        public static string For(string codec, byte[] extradata)
        {
            if (extradata == null || extradata.Length < 4) return null;
            if (codec == "h264") return H264(extradata);
            if (codec == "hevc") return Hevc(extradata);
            return null;
        }

        // Reads the codec string back from the avcC box of an init segment: profile,
        // compatibility and level follow the box type and its version byte.
        public static string FromInit(byte[] init)
        {
            if (init == null) return null;
            // Scans byte by byte for the four-byte box type, and the first match wins; the loop
            // bound keeps the three bytes read after the version byte inside the array.
            for (int i = 0; i + 8 <= init.Length; ++i)
            {
                if (init[i] != 0x61 || init[i + 1] != 0x76 || init[i + 2] != 0x63 || init[i + 3] != 0x43) continue;
                // Offsets 5 to 7 skip the four type bytes and the version byte, giving profile,
                // compatibility and level as two-digit lowercase hex; bytes 64 00 1F give
                // avc1.64001f.
                return "avc1." + init[i + 5].ToString("x2") + init[i + 6].ToString("x2") + init[i + 7].ToString("x2");
            }
            return null;
        }

        private static string H264(byte[] extradata)
        {
            // A first byte of 1 marks a configuration record whose bytes 1 to 3 hold profile,
            // compatibility and level; otherwise the first Annex B NAL of type 7 (the SPS)
            // supplies the same three bytes after its one-byte header.
            if (extradata[0] == 1 && extradata.Length >= 4)
                return "avc1." + extradata[1].ToString("x2") + extradata[2].ToString("x2") + extradata[3].ToString("x2");
            foreach (byte[] nal in SplitAnnexB(extradata))
                if (nal.Length >= 4 && (nal[0] & 0x1F) == 7)
                    return "avc1." + nal[1].ToString("x2") + nal[2].ToString("x2") + nal[3].ToString("x2");
            return null;
        }

        private static string Hevc(byte[] extradata)
        {
            byte[] ptl;
            // A configuration record needs its version byte plus the 12 profile-tier-level bytes,
            // hence at least 13 bytes.
            if (extradata[0] == 1 && extradata.Length >= 13)
            {
                ptl = new byte[12];
                Array.Copy(extradata, 1, ptl, 0, 12);
            }
            else
            {
                ptl = null;
                foreach (byte[] nal in SplitAnnexB(extradata))
                {
                    // The HEVC NAL type is held in bits 1 to 6 of the first header byte, and type
                    // 33 is the sequence parameter set; shorter NALs are skipped.
                    if (nal.Length < 16 || ((nal[0] >> 1) & 0x3F) != 33) continue;
                    // Unescaping starts at offset 2, past the two-byte NAL header, so unescaped[0]
                    // is the byte before profile_tier_level and bytes 1 to 12 are its general
                    // fields.
                    byte[] unescaped = RemoveEmulationPrevention(nal, 2);
                    if (unescaped.Length < 13) continue;
                    ptl = new byte[12];
                    Array.Copy(unescaped, 1, ptl, 0, 12);
                    break;
                }
                if (ptl == null) return null;
            }
            // RFC 6381 names the profile space with a leading A/B/C and writes the
            // level_idc directly. The compatibility flags are emitted bit-reversed, and
            // the six constraint bytes follow with trailing zero bytes dropped.
            int space = ptl[0] >> 6;
            bool tier = ((ptl[0] >> 5) & 1) == 1;
            int profile = ptl[0] & 0x1F;
            uint compat = ((uint)ptl[1] << 24) | ((uint)ptl[2] << 16) | ((uint)ptl[3] << 8) | ptl[4];
            int level = ptl[11];
            var constraints = new List<byte>();
            for (int i = 5; i < 11; ++i) constraints.Add(ptl[i]);
            while (constraints.Count > 0 && constraints[constraints.Count - 1] == 0) constraints.RemoveAt(constraints.Count - 1);
            var s = new System.Text.StringBuilder("hvc1.");
            // Space 0 adds no letter; values 1 to 3 map to A, B and C.
            if (space > 0) s.Append("ABC"[space - 1]);
            s.Append(profile.ToString(CultureInfo.InvariantCulture));
            // Worked example: ptl[0]=0x01, compat 0x60000000, constraints 90 then zeros, and level
            // 93 give hvc1.1.6.L93.90.
            s.Append('.').Append(ReverseBits(compat).ToString("X", CultureInfo.InvariantCulture));
            s.Append('.').Append(tier ? 'H' : 'L').Append(level.ToString(CultureInfo.InvariantCulture));
            foreach (byte b in constraints) s.Append('.').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            return s.ToString();
        }

        private static uint ReverseBits(uint value)
        {
            uint r = 0;
            // Shifts the lowest bit of value into r 32 times, so bit 0 ends at bit 31; 0x60000000
            // becomes 0x6.
            for (int i = 0; i < 32; ++i) { r = (r << 1) | (value & 1u); value >>= 1; }
            return r;
        }

        private static byte[] RemoveEmulationPrevention(byte[] nal, int start)
        {
            var output = new List<byte>(nal.Length);
            for (int i = start; i < nal.Length; ++i)
            {
                // In each 00 00 03 run the 03 is dropped: both zeros are kept and the index jumps
                // so the loop increment steps past the 03, turning 00 00 03 01 into 00 00 01.
                if (i + 2 < nal.Length && nal[i] == 0 && nal[i + 1] == 0 && nal[i + 2] == 3)
                {
                    output.Add(0); output.Add(0);
                    i += 2;
                }
                else output.Add(nal[i]);
            }
            return output.ToArray();
        }

        private static IEnumerable<byte[]> SplitAnnexB(byte[] data)
        {
            var starts = new List<int>();
            for (int i = 0; i + 3 <= data.Length; ++i)
            {
                if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1) continue;
                starts.Add(i + 3);
                // Skipping ahead stops the same start code from being matched again.
                i += 2;
            }

            for (int idx = 0; idx < starts.Count; ++idx)
            {
                int start = starts[idx];
                // Each NAL ends three bytes before the next payload start, and trailing zeros are
                // then trimmed. This also removes the extra zero of a four-byte 00 00 00 01 start
                // code.
                int end = idx + 1 < starts.Count ? starts[idx + 1] - 3 : data.Length;
                while (end > start && data[end - 1] == 0) --end;
                // Empty NALs are dropped, and bytes before the first start code are never
                // returned.
                if (end <= start) continue;
                var nal = new byte[end - start];
                Array.Copy(data, start, nal, 0, nal.Length);
                yield return nal;
            }
        }
    }
}
