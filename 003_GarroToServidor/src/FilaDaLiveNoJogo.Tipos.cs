/*
 * Small nested helper types keep the values that separate drawing and menu calls of
 * FilaDaLiveNoJogo need, so each call can later run as a parameterless method or a closure. Their
 * fields are assigned before their methods run. Most of these methods forward to helpers of the
 * outer class with fixed positions, sizes and colours. The enums name the scenes, saucer phases
 * and places the outer class refers to.
 */
using System;
using TMPro;
using UnityEngine;

namespace GarroTo.Servidor;

internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    enum Cena { Nada, Pedindo, Entrando, Carregando, Passos, Reportado, Reuniao, Ejecao, Saindo }

    private sealed partial class ControlosDaReuniao
    {
        /// <summary>
        /// The timer text starts empty, is parented to _placaDaReuniao, sits right-aligned in a 3.4
        /// by 0.4 box, and is kept in tela._tempoDaReuniao.
        /// </summary>
        internal void CriarTempoDaReuniao() { tela._tempoDaReuniao = Texto(tela._placaDaReuniao, new Vector3(2.6f, -2.13f, -2f), "", 1.9f, Color.white, TextAlignmentOptions.Right, new Vector2(3.4f, 0.4f), true, false); }
    }

    /// <summary>
    /// Abrir takes no arguments, so tela and m must be set beforehand; it only passes m on to
    /// AbrirPainelLive.
    /// </summary>
    private sealed class PedidoDoPainel
    {
        public FilaDaLiveNoJogo tela;
        public MainMenuManager m;
        internal void Abrir() { tela.AbrirPainelLive(m); }
    }

    private sealed class BotoesDoMenu
    {
        public PassiveButton inv;
        public PassiveButton loja;
        /// <summary>
        /// Each call fires the stored button's OnClick listeners directly, with no pointer event,
        /// so the button fields must be assigned first.
        /// </summary>
        internal void ClicarInventario() { inv.OnClick.Invoke(); }
        internal void ClicarLoja() { loja.OnClick.Invoke(); }
    }

    private sealed class Estacao
    {
        public Transform raiz;
        public FilaDaLiveNoJogo tela;
        /// <summary>
        /// Placa is not called here: the closure goes to NaOrdem with the given order, and raiz is
        /// read through this instance, so it must be assigned by the time the closure runs.
        /// </summary>
        internal void PorPlaca(int ordem, Vector3 p, Vector2 t, Color c) { NaOrdem(ordem, () => Placa(raiz!, "Estacao", p, t, c)); }
        /// <summary>
        /// The sortingOrder is set before the renderer is returned, so callers get a piece that is
        /// already layered.
        /// </summary>
        internal SpriteRenderer PorPeca(Vector3 p, Vector3 e, Color c, int o) { SpriteRenderer peca = Peca(raiz!, ArteDaNave.Branco(), p, e, c); peca.sortingOrder = o; return peca; }
        internal void Letreiros() { Texto(raiz!, new Vector3(-9.5f, 3.1f, 0.5f), "AMONG US", 7.2f, Color.white, TextAlignmentOptions.Center, new Vector2(5.4f, 1.2f), true, true).enableWordWrapping = false; Texto(raiz!, new Vector3(4.6f, 4.35f, 0.5f), "AMIZADES", 3.2f, C(0.8f, 0.92f, 0.9f, 1f), TextAlignmentOptions.Center, new Vector2(3.6f, 0.6f), true, true).enableWordWrapping = false; }
        /// <summary>
        /// The ship card is closed and _mapaVisto reset to -1 before the trip back. The trip ends
        /// at LugarDoMenu shifted by -2.4 in x and +0.4 in y.
        /// </summary>
        internal void Voltar() { tela!.FecharCartaoDaNave(); tela._mapaVisto = -1; SomDaNave.Tocar("viagem", 0.8f); tela.Viajar(new Vector3(LugarDoMenu.x - 2.4f, LugarDoMenu.y + 0.4f, 0f), 6.6f, 1.2f, null!, 0); }
    }

    private sealed class LinhaDaEstacao
    {
        public float y;
        public string? nome;
        public bool forte;
        public Estacao estacao;
        /// <summary>
        /// forte picks a dark teal text colour, otherwise a pale one; x is fixed at -9.5, so rows
        /// differ only by y.
        /// </summary>
        internal void Escrever() { Texto(estacao.raiz!, new Vector3(-9.5f, y, 0.5f), nome, 3.4f, forte ? C(0.05f, 0.2f, 0.18f, 1f) : C(0.75f, 0.9f, 0.88f, 1f), TextAlignmentOptions.Center, new Vector2(4f, 0.6f), true, true).enableWordWrapping = false; }
    }

    private sealed class VoltaDaEstacao
    {
        public int i;
        public Estacao estacao;
    }

    private sealed class BonecoDaEstacao
    {
        public Transform b;
        public int cor;
        public VoltaDaEstacao volta;
        /// <summary>
        /// Scale cycles with volta.i modulo 3: i = 0, 1 and 2 give 0.3, 0.42 and 0.54, and i = 3
        /// starts again at 0.3. The name is empty and only the colour id is set.
        /// </summary>
        internal void Criar() { volta!.estacao.tela!.Boneco(b!, Vector3.zero, new FilaApi.Linha { Nome = "", Cor = cor }, 0.3f + 0.12f * (volta.i % 3), false); }
    }

    private sealed class NaveDoLobby
    {
        public Transform nave;
        public int i;
        internal SpriteRenderer PorPeca(Vector3 p, Vector3 e, Color c, int o) { SpriteRenderer peca = Peca(nave, ArteDaNave.Branco(), p, e, c); peca.sortingOrder = o; return peca; }
        internal void PorPlaca(int o, Vector3 p, Vector2 t, Color c) { NaOrdem(o, () => Placa(nave, "PorFora", p, t, c)); }
        /// <summary>
        /// The ship number is appended to the label, so i = 2 shows NAVE 2.
        /// </summary>
        internal void Nome() { Texto(nave, new Vector3(0f, -5.2f, 3f), "NAVE " + i, 7f, C(0.85f, 0.92f, 0.95f, 0.85f), TextAlignmentOptions.Center, new Vector2(10f, 1.2f), true, true).enableWordWrapping = false; }
    }

    private sealed class BonecoDoJogador
    {
        public PlayerControl? pc;
        public Vector3 p;
        public NetworkedPlayerInfo.PlayerOutfit? o;
        public FilaDaLiveNoJogo tela;
        /// <summary>
        /// Depth is -10 plus y / 1000, so a player at y = 2 gets z = -9.998 and one at y = -1 gets
        /// -10.001, keeping z near -10 while it follows y. The outfit supplies colour, hat, skin
        /// and visor, so pc and o must be non-null.
        /// </summary>
        internal void Criar() { tela!.Boneco(tela._moldeDaNave!.transform, new Vector3(p.x, p.y, -10f + p.y / 1000f), new FilaApi.Linha { Nome = pc!.Data.PlayerName, Cor = o!.ColorId, Chapeu = o.HatId, Roupa = o.SkinId, Visor = o.VisorId }, 0.35f, false); }
    }

    struct InfoDoPiscar
    {
        public uint Tamanho;
        public IntPtr Janela;
        public uint Jeito;
        public uint Vezes;
        public uint Intervalo;
    }

    enum FaseDoOvni { EmCasa, Indo, Puxando, Voltando, Jogando }

    enum Lugar { Fechada, Nossa, Livre }
}
