// Stand-in do jogo (InnerNet.GameCode): o código de seis letras da sala e o número que o representa.
using System;

namespace InnerNet
{
    public static partial class GameCode
    {
        const string Letras = "QWXRTYLPESDFGHUJKZOCVBINMA";

        const int Seis = 26 * 26 * 26 * 26 * 26 * 26;

        /// <summary>Seis letras de 0 a 26^6; quatro letras depois disso; -1 se não for um código.</summary>
        public static int GameNameToInt(string codigo)
        {
            if (string.IsNullOrEmpty(codigo) || (codigo.Length != 6 && codigo.Length != 4)) return -1;
            int v = 0;
            foreach (var c in codigo.ToUpperInvariant())
            {
                int i = Letras.IndexOf(c);
                if (i < 0) return -1;
                v = v * 26 + i;
            }
            return codigo.Length == 4 ? Seis + v : v;
        }

        public static string IntToGameName(int v)
        {
            if (v < 0) return "";
            int n = 6;
            if (v >= Seis) { v -= Seis; n = 4; }
            var c = new char[n];
            for (int i = n - 1; i >= 0; i--) { c[i] = Letras[v % 26]; v /= 26; }
            return new string(c);
        }
    }
}
