using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo
{
    // O papel dos corpos de quem já foi ejetado:
    //  1. O criptídeo leva os corpos que coletou pro porão; lá eles ganham um corpo próprio
    //     (Porao.CriarCorpoEm).
    //  2. Fora da reunião, os corpos que ficaram na nave são anotados; quando a reunião abre, os
    //     parasitas são mandados buscá-los.
    //  3. Esperando, os corpos se agitam na gosma nos últimos segundos. Passado um tempo eles viram
    //     PARASITA e sobra um OSSO.
    internal static class CorposDoPorao
    {
        private static readonly Dictionary<byte, Registro> _reg = new();
        public static readonly HashSet<byte> Coletados = new(); // os que o criptídeo já levou (persistente na partida)
        private static readonly Dictionary<byte, V2> _noMapa = new(); // corpos vistos na nave fora do porão
        public static float TempoPraVirar = 75f;
        internal sealed class Registro
        {
            public byte Id;
            public V2 Pos;
            public float Idade;
            public DeadBody Corpo;
            public bool Virou;
        }
        private static float _proxOlhada;
        private static bool _naReuniao;
        private static int _proxVaga;
        public static int Viraram;
        public static string Ultimo = "";

        public static void Limpar()
        {
            _reg.Clear();
            Coletados.Clear();
            _noMapa.Clear();
            _naReuniao = false;
            _proxVaga = 0;
        }
        public static int Quantos => Coletados.Count;
        public static IEnumerable<Registro> Todos => _reg.Values;

        // O criptídeo toca num corpo: vai pro porão. Sem `corpo`, mantém o que o registro já tinha.
        public static void Registrar(byte id, V2 pos, DeadBody corpo)
        {
            // A record that already turned is replaced, so a body collected again starts from
            // Idade 0 with no old DeadBody.
            if (!_reg.TryGetValue(id, out var r) || r.Virou) { r = new Registro { Id = id }; _reg[id] = r; }
            r.Pos = pos;
            if (corpo != null) r.Corpo = corpo;
            Coletados.Add(id);
            _noMapa.Remove(id);
            Ultimo = "corpo de " + id + " no porão (" + Coletados.Count + " no total)";
        }
        public static void Esquecer(byte id) { _reg.Remove(id); }

        // Vaga livre pro corpo colocado à mão: espiral em volta dos ninhos, dentro da sala e longe da borda.
        public static V2 ProximaVaga()
        {
            var ninhos = Porao.Ninhos; var s = Porao.Sala;
            int i = _proxVaga++;
            if (ninhos.Count == 0)
                return new V2(s.center.x + ((i % 6) - 2.5f) * 0.7f, s.yMin + 0.8f + (i / 6) * 0.6f);
            var n = ninhos[i % ninhos.Count];
            int anel = i / ninhos.Count;
            // With 3 nests, i = 7 goes to nest 1 on ring 2 at angle 2.9. The radius grows only
            // every 6 rings because of integer division, and Y is squashed to 0.55.
            float a = anel * 1.15f + (i % ninhos.Count) * 0.6f, r = 1.05f + 0.22f * (anel / 6);
            var p = n + new V2((float)Math.Cos(a) * r, (float)Math.Sin(a) * r * 0.55f);
            return new V2(Mathf.Clamp(p.X, s.xMin + 0.6f, s.xMax - 0.6f), Mathf.Clamp(p.Y, s.yMin + 0.5f, s.yMax - 1.1f));
        }

        public static void Quadro(float dt)
        {
            bool reuniao = Porao.EmReuniaoAgora;
            float t = Time.unscaledTime;
            // fora da reunião, anota a cada meio segundo os corpos que estão na nave; quando a reunião
            // abre, manda os parasitas buscarem.
            if (!reuniao)
            {
                if (_naReuniao) { _naReuniao = false; Parasitas.FimDaReuniao(); }
                if (t >= _proxOlhada) { _proxOlhada = t + 0.5f; AnotarCorposDaNave(); }
            }
            else if (!_naReuniao) { _naReuniao = true; ComecarBuscas(); }
            foreach (var r in _reg.Values)
            {
                if (r.Virou) continue;
                if (r.Corpo == null) r.Corpo = Porao.CriarCorpoEm(r.Id, r.Pos);
                // Missing bodies are still created during a meeting, but their age stays frozen.
                if (reuniao) continue; // congelado durante a votação
                r.Idade += dt;
                // os últimos segundos: a gosma se agita
                if (r.Idade >= TempoPraVirar - 3f && r.Corpo != null)
                {
                    // k ramps from 0 to 1 over the last 3 seconds: with TempoPraVirar 75, an Idade
                    // of 73.5 gives k = 0.5.
                    float k = M.Clamp01((r.Idade - (TempoPraVirar - 3f)) / 3f);
                    float ag = 0.04f * k * (float)Math.Sin(t * 47f);
                    // The shake moves only X. Z follows Y/1000 so the body keeps its depth order.
                    try { r.Corpo.transform.position = new Vector3(r.Pos.X + ag, r.Pos.Y, r.Pos.Y / 1000f); } catch { }
                    // Fires once each time Idade crosses a half-second mark: going from 72.4 to
                    // 72.52 turns 144 into 145, so the sound plays about twice a second whatever
                    // the frame rate.
                    if ((int)(r.Idade * 2f) != (int)((r.Idade - dt) * 2f)) Sons.Tocar(Som.Gosma, new Vector2(r.Pos.X, r.Pos.Y), 0.4f + 0.5f * k, 0.6f);
                }
                // quem manda virar é o host — os outros esperam 12s a mais pelo aviso;
                // sem rede é como sempre
                bool mando = !RedeOnline || SouHost;
                // A non-host normally turns through VirarRemoto when the host's notice arrives;
                // the extra 12s only lets it turn on its own if that notice never comes.
                if (r.Idade >= TempoPraVirar + (mando ? 0f : 12f)) Virar(r, avisar: true);
            }
        }

        // o timer de virar parasita é do host — sem rede e em freeplay, como sempre
        private static bool RedeOnline
        {
            // Any failure counts as offline, so the timer runs locally as in solo play.
            get { try { return RedeBracos.Online && !Autoridade.Freeplay; } catch { return false; } }
        }
        private static bool SouHost
        {
            get { try { return AmongUsClient.Instance != null && AmongUsClient.Instance.AmHost; } catch { return false; } }
        }
        // Um corpo levado por outro jogador chega aqui na hora, no porão, sem DeadBody de nave.
        internal static void TrazidoRemoto(byte id, V2 pos)
        {
            // The host keeps its own records, and a live body already here must not be created
            // twice.
            if (SouHost || (_reg.TryGetValue(id, out var ja) && !ja.Virou && ja.Corpo != null)) return;
            try { Registrar(id, pos, Porao.CriarCorpoEm(id, pos)); } catch { }
        }
        // o host avisou que o corpo virou parasita: vira aqui também, sem avisar de novo
        internal static void VirarRemoto(byte id)
        {
            if (_reg.TryGetValue(id, out var r) && !r.Virou) Virar(r, avisar: false);
        }

        private static void Virar(Registro r, bool avisar = true)
        {
            // Only the host sends the notice; remote turns pass avisar false so the notice is not
            // echoed back.
            if (avisar && RedeOnline && SouHost) RedeBracos.MandarQueda(RedeBracos.Queda.CorpoVirou, r.Id, default); // avisa os outros jogadores
            r.Virou = true;
            try { if (r.Corpo != null) UnityEngine.Object.Destroy(r.Corpo.gameObject); } catch { }
            r.Corpo = null;
            Parasitas.Nascer(r.Pos);
            Ossos.Novo(r.Pos + new V2(0.15f, -0.08f), true, 0f);
            Viraram++;
            Ultimo = "o corpo de " + r.Id + " virou um parasita e um osso";
            Sons.Tocar(Som.Plop, new Vector2(r.Pos.X, r.Pos.Y), 1f, 0.5f);
            try { Efeitos.Poeira(new Vector2(r.Pos.X, r.Pos.Y), r.Pos.Y / 1000f - 0.003f, 0, 0); } catch { }
        }

        // corpos da nave fora do porão, para os parasitas irem buscar na reunião.
        private static void AnotarCorposDaNave()
        {
            DeadBody[] todos;
            try { todos = UnityEngine.Object.FindObjectsOfType<DeadBody>(); } catch { return; }
            foreach (var db in todos)
            {
                if (db == null) continue;
                V2 p; try { var v = db.TruePosition; p = new V2(v.x, v.y); } catch { continue; }
                if (Porao.DentroDaSala(p)) continue; // dentro da sala do porão não conta
                // Bodies with a live record are already in the basement. After a record turns, a
                // body with that id on the ship counts again.
                if (!_reg.TryGetValue(db.ParentId, out var r) || r.Virou)
                    _noMapa[db.ParentId] = p; // só os que não estão no porão
            }
        }
        private static void ComecarBuscas()
        {
            if (_noMapa.Count == 0) return;
            // Sorted so fetches are ordered by id and not by dictionary order.
            var quais = new List<byte>(_noMapa.Keys); quais.Sort();
            int seg = 0;
            foreach (byte id in quais)
            {
                if (_reg.TryGetValue(id, out var r) && !r.Virou) continue; // o criptídeo já levou
                if (!Morto(id)) continue; // ressuscitou? deixa pra lá
                if (Ajustes.ParasitasNoPorao.Value && Parasitas.Quantos > 0) Parasitas.Buscar(id, _noMapa[id]);
                seg++;
            }
            // Notes are used once per meeting; the next round starts from an empty list.
            _noMapa.Clear();
            if (seg > 0) Ultimo = $"reunião: {seg} corpo(s) na nave pros parasitas buscarem";
        }
        private static bool Morto(byte id)
        {
            // If the lookup throws, the body is treated as dead, so it is still fetched.
            try { var pi = GameData.Instance.GetPlayerById(id); return pi != null && pi.IsDead; }
            catch { return true; }
        }
        public static int AnotadosNaNave => _noMapa.Count;

        public static string Resumo()
        {
            int noPorao = 0; foreach (var r in _reg.Values) if (!r.Virou) noPorao++;
            return "corposPorao=" + noPorao + " coletados=" + Coletados.Count + " viraram=" + Viraram + " naNave=" + _noMapa.Count + " ultimo=[" + Ultimo + "]";
        }
    }
}
