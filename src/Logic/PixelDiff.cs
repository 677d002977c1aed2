using System;

namespace TALRONOR.Perf.Logic
{
    /// <summary>
    /// Comparación de dos capturas RGBA32, con máscara opcional de los píxeles
    /// que difieren. Pura y sin Unity para poder probarla sin motor.
    /// </summary>
    public static class PixelDiff
    {
        /// <summary>Número de píxeles (RGB) que difieren en más de
        /// <paramref name="threshold"/>. Si se pasa <paramref name="mask"/> se
        /// rellena con 255 donde difieren y 0 donde no (RGBA32, mismo tamaño
        /// que las capturas).</summary>
        public static int CountDifferent(byte[] a, byte[] b, int threshold, byte[] mask)
        {
            // The mask is not checked. When given, it must be at least as long as a, or the writes
            // below go out of range.
            if (a == null || b == null || a.Length != b.Length || a.Length % 4 != 0)
                throw new ArgumentException("las capturas deben ser RGBA32 del mismo tamaño");
            int differing = 0;
            for (int i = 0; i < a.Length; i += 4)
            {
                // Alpha is ignored. The test is strictly greater than the threshold, so a
                // threshold of 0 counts any change in R, G or B.
                bool diff = Math.Abs(a[i] - b[i]) > threshold
                         || Math.Abs(a[i + 1] - b[i + 1]) > threshold
                         || Math.Abs(a[i + 2] - b[i + 2]) > threshold;
                if (diff) differing++;
                if (mask != null)
                {
                    byte m = diff ? (byte)255 : (byte)0;
                    mask[i] = m;
                    mask[i + 1] = m;
                    mask[i + 2] = m;
                    // Mask alpha is always opaque, so the mask can be shown as an image on its
                    // own.
                    mask[i + 3] = 255;
                }
            }
            return differing;
        }
    }
}
