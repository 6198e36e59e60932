using System;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo
{
    internal static partial class Gigante
    {
        /// <summary>
        /// O quadro do gigante. O navio que acabou (ou os braços desligados, ou o "só braços" ligado, ou o
        /// gigante desligado nos ajustes) desfaz tudo. A luta, as
        /// rachaduras, a música e os cabos de balanço andam sempre (cada um sabe o que fazer fora da
        /// luta). Na cena de entrada, a cena e o corpo; solto, o corpo anda, as pernas e os braços
        /// caçam, as portas e as alavancas, os objetos e os pedaços, as mãos, as viagens; morto, a
        /// explosão.
        /// </summary>
        public static void Quadro(float dt)
        {
            float agora = Time.unscaledTime;
            var ss = ShipStatus.Instance;
            if (_fase != Fase.Nada && (ss == null || ss.Pointer != _navio || !Bracos.Ativos
                                       || Ajustes.SoBracos.Value || !Ajustes.GiganteLigado.Value)) Limpar();

            bool lutando = Lutando;
            Passo("luta", () => Luta.Quadro(dt, lutando));
            Passo("rachaduras", () => Rachaduras.Quadro(dt, lutando, SouDono));
            Passo("musica", Musica.Quadro);
            if (lutando)
            {
                if (Balanco.Quantas == 0) Passo("balanco", Balanco.Montar);
                Passo("balanco", () => Balanco.Quadro(dt));
            }
            else if (Balanco.Quantas > 0) Balanco.Limpar();

            switch (_fase)
            {
                case Fase.Cena:
                    Passo("g.cena", () => Cena(agora, dt));
                    Passo("g.corpo", () => Corpo(agora));
                    Passo("g.peles", () => Peles(agora));
                    Passo("g.pedacos", () => DesenharPedacos(dt, agora));
                    Passo("g.gotas", AndarGotas);
                    break;
                case Fase.Ativo:
                    Passo("g.fases", () => Fases(agora));
                    Passo("g.andar", () => AndarNovo(dt, agora));
                    Passo("g.pernas", () => Pernas(dt, agora));
                    Passo("g.bracos", () => Bracos_(dt, agora));
                    Passo("g.portas", () => Portas_(agora));
                    Passo("g.alavancas", () => Alavancas(dt, agora));
                    Passo("g.portasRede", () => MandarPortasAgora(agora));
                    Passo("g.objetos", () => Objetos(dt));
                    Passo("g.pedras", PedrasDaCratera);
                    Passo("g.pedacos", Pedacos);
                    Passo("g.desenharPedacos", () => DesenharPedacos(dt, agora));
                    Passo("g.maos", Maos);
                    Passo("g.tapas", () => TapasNasMaos(agora));
                    Passo("g.encostar", Encostar);
                    Passo("g.viagens", () => Viagens(dt, agora));
                    Passo("g.debater", () => Debater(dt));
                    Passo("g.bloquear", Bloquear);
                    Passo("g.peles", () => Peles(agora));
                    Passo("g.corpo", () => Corpo(agora));
                    Passo("g.gotas", AndarGotas);
                    break;
                case Fase.Morto:
                    if (_explosaoT0 >= 0f) Passo("g.explosao", () => Explosao(agora));
                    Passo("g.gotas", AndarGotas);
                    Passo("g.pedacos", () => DesenharPedacos(dt, agora));
                    break;
            }
        }

        /// <summary>Cada parte medida e isolada: uma que falhe não para as outras.</summary>
        private static void Passo(string nome, Action a)
        {
            long t0 = Perf.Ini();
            try { a(); }
            catch (Exception e) { Ultimo = nome + ": " + e.Message; }
            Perf.Fim(nome, t0);
        }

        /// <summary>
        /// Uma alavanca ao lado de cada porta do navio (uma vez por navio): puxar pra baixo fecha,
        /// pra cima abre.
        /// </summary>
        private static void MontarAlavancas()
        {
            var ss = ShipStatus.Instance;
            if (ss == null) { if (_alavancas.Count > 0) TirarAlavancas(); return; }
            if (_alavancasDoNavio == ss.Pointer) return;
            TirarAlavancas();
            _alavancasDoNavio = ss.Pointer;
            foreach (var o in ss.AllDoors)
            {
                PlainDoor pd = o != null ? o.TryCast<PlainDoor>() : null;
                if (pd == null || !Portas.Vao(pd, out var c, out var meia)) continue;
                bool vertical = meia.y >= meia.x;
                var vao = new V2(c.x, c.y);
                // ao lado do vão: à direita do vão em pé, acima do vão deitado
                var pos = vertical ? vao + new V2(meia.x + 0.45f, 0.3f) : vao + new V2(meia.x + 0.35f, meia.y + 0.3f);
                var go = new GameObject("RaldeVel_alavanca_" + pd.Id);
                if (_raiz != null) go.transform.SetParent(_raiz.transform, false);
                float z = pos.Y / 1000f - 0.001f;
                go.transform.position = new Vector3(pos.X, pos.Y, z);
                var a = new Alavanca { Porta = pd, Pos = pos, Vao = vao, Vertical = vertical, Go = go };
                a.Halo = PoraoArte.Peca(go.transform, "halo", PoraoArte.CirculoSeguro(), new Vector3(pos.X, pos.Y, z + 0.0002f), 1.3f, 0f);
                a.Halo.color = new Color(1f, 0.85f, 0.25f, 0f);
                a.Base = PoraoArte.Peca(go.transform, "base", PoraoArte.AlavancaBase(), new Vector3(pos.X, pos.Y, z), 1f, 0f);
                a.Cabo = PoraoArte.Peca(go.transform, "cabo", PoraoArte.AlavancaCabo(), new Vector3(pos.X, pos.Y, z - 0.0001f), 1f, 0f);
                a.Luz = PoraoArte.Peca(go.transform, "luz", PoraoArte.AlavancaLuz(), new Vector3(pos.X, pos.Y + 0.22f, z - 0.0002f), 1f, 0f);
                _alavancas.Add(a);
            }
        }
    }
}
