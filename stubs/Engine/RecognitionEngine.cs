// Stand-in for the native licence-plate recognition engine, which is not rebuilt here: it decodes
// the image it is given and answers from it, but reads no plate.
using System;

namespace ObdeNix.ALPR.Engine
{
    public static class RecognitionEngine
    {
        /// <summary>Bad base64 throws FormatException.</summary>
        public static string Recognize(string base64Image, string location)
        {
            byte[] image = Convert.FromBase64String(base64Image);
            return "no plate read from the " + image.Length + "-byte " + FormatOf(image) + " image (location " + location + ")";
        }

        private static string FormatOf(byte[] image)
        {
            if (StartsWith(image, 0xFF, 0xD8, 0xFF)) return "JPEG";
            if (StartsWith(image, 0x89, 0x50, 0x4E, 0x47)) return "PNG";
            if (StartsWith(image, 0x42, 0x4D)) return "BMP";
            if (StartsWith(image, 0x47, 0x49, 0x46)) return "GIF";
            return "unknown";
        }

        private static bool StartsWith(byte[] data, params byte[] prefix)
        {
            if (data.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i]) return false;
            }
            return true;
        }
    }
}
