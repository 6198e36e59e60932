// Stand-in do motor (ImageConversion.LoadImage) para o 002: lê um PNG de verdade (8 bits por canal;
// cinza, RGB, paleta, cinza+alfa, RGBA; sem entrelaçamento) para os pixels da textura.
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace Motor
{
    public static class Png
    {
        public static bool Ler(Texture2D tex, byte[] d)
        {
            try
            {
                // Only the PNG signature is accepted here, so JPEG data returns false, unlike
                // Unity's LoadImage, which also decodes JPG.
                if (d == null || d.Length < 8 || d[0] != 0x89 || d[1] != (byte)'P') return false;
                int w = 0, h = 0, tipo = 0, bits = 0, entrelacado = 0; byte[] paleta = null, alfaPal = null;
                var idat = new MemoryStream();
                for (int p = 8; p + 8 <= d.Length;)
                {
                    int n = (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];
                    string nome = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                    int i = p + 8;
                    if (nome == "IHDR") { w = Int(d, i); h = Int(d, i + 4); bits = d[i + 8]; tipo = d[i + 9]; entrelacado = d[i + 12]; }
                    else if (nome == "PLTE") paleta = d.AsSpan(i, n).ToArray();
                    else if (nome == "tRNS") alfaPal = d.AsSpan(i, n).ToArray();
                    else if (nome == "IDAT") idat.Write(d, i, n);
                    else if (nome == "IEND") break;
                    p = i + n + 4;
                }
                // Bit depths other than 8 and interlaced images are rejected here, although
                // Unity's LoadImage decodes them.
                if (w <= 0 || h <= 0 || bits != 8 || entrelacado != 0) return false;
                int canais = tipo switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (canais == 0) return false;
                idat.Position = 0;
                var cru = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(cru);
                var b = cru.ToArray();
                int linha = w * canais;
                var atual = new byte[linha]; var antes = new byte[linha];
                var px = new Color32[w * h];
                for (int y = 0, o = 0; y < h; y++)
                {
                    int f = b[o++];
                    for (int x = 0; x < linha; x++)
                    {
                        int a = x >= canais ? atual[x - canais] : 0, c = x >= canais ? antes[x - canais] : 0, up = antes[x];
                        int v = b[o++];
                        atual[x] = (byte)(f switch { 1 => v + a, 2 => v + up, 3 => v + (a + up) / 2, 4 => v + Paeth(a, up, c), _ => v });
                    }
                    // O PNG começa em cima; a textura começa embaixo.
                    int yy = h - 1 - y;
                    for (int x = 0; x < w; x++)
                    {
                        int k = x * canais;
                        px[yy * w + x] = tipo switch
                        {
                            0 => new Color32(atual[k], atual[k], atual[k], 255),
                            2 => new Color32(atual[k], atual[k + 1], atual[k + 2], 255),
                            3 => new Color32(paleta[atual[k] * 3], paleta[atual[k] * 3 + 1], paleta[atual[k] * 3 + 2], alfaPal != null && atual[k] < alfaPal.Length ? alfaPal[atual[k]] : (byte)255),
                            4 => new Color32(atual[k], atual[k], atual[k], atual[k + 1]),
                            _ => new Color32(atual[k], atual[k + 1], atual[k + 2], atual[k + 3]),
                        };
                    }
                    (antes, atual) = (atual, antes);
                }
                tex.Reinitialize(w, h);
                tex.SetPixels32(px);
                return true;
            }
            catch (Exception) { return false; }
        }

        static int Int(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
