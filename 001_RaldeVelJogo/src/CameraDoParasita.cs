using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo;

internal static class CameraDoParasita
{
    private enum Estado { NoChao, NaMao, NoParasita, Perdida }

    private static GameObject? _go;
    private static SpriteRenderer? _sr;
    private static SpriteRenderer? _teia;     // fiapo verde na sala enquanto está no chão
    private static SpriteRenderer? _rec;
    // Destaque quando está no chão: a gente precisa enxergar ela pra pegar.
    private static SpriteRenderer? _halo;     // bolha clara atrás dela
    private static SpriteRenderer? _seta;     // setinha caindo em cima, na cabeça
    private static Material? _matAntes;       // material sem contorno (pra guardar)
    private static bool _contornada;
    private static Estado _e = Estado.Perdida;
    private static V2 _pos;      // chão (só quando NoChao)
    private static V2 _casa;     // onde reaparece (perto da porta)
    /// <summary>
    /// -1 when attached to nothing. The value means something only in NoParasita.
    /// </summary>
    private static int _alvo = -1;
    private static BracoFisica? _mao;
    /// <summary>
    /// Last frame's grip for each arm, used to tell a fresh close or open from a held one.
    /// </summary>
    private static readonly Dictionary<BracoFisica, bool> _antes = new();
    public static bool Vendo;
    /// <summary>Ela está grudada num parasita que ainda existe?</summary>
    public static bool Presa => _e == Estado.NoParasita && Parasitas.Existe(_alvo);
    public static int Pegou, Prendeu, Trocas;
    public static string Ultimo = "";

    // Id do parasita onde ela está grudada; -1 se não.
    internal static int AlvoId => _e == Estado.NoParasita ? _alvo : -1;
    internal static bool NaMao => _e == Estado.NaMao;
    internal static bool SegurandoCom(BracoFisica br) => _e == Estado.NaMao && ReferenceEquals(_mao, br);

    /// <summary>Põe na sala, deitada no chão, do lado da mala.</summary>
    public static void Montar(Transform raiz, V2 pos)
    {
        // Clears any earlier setup, so calling this twice leaves no duplicate objects.
        Limpar();
        _casa = pos; _pos = pos; _e = Estado.NoChao;
        _go = new GameObject("RaldeVel_camera_vlog");
        _go.transform.SetParent(raiz, false);
        _sr = _go.AddComponent<SpriteRenderer>();
        _sr.sprite = PoraoArte.CameraDeVlog();
        // teia na sala embaixo dela -> chama a atenção e explica o "fio" na mão
        _teia = PoraoArte.Peca(raiz, "teia da câmera", PoraoArte.Teia(),
            new Vector3(pos.X + 0.05f, pos.Y + 0.10f, pos.Y / 1000f - 0.0006f), 0.42f, 20f);
        _teia.color = new Color(1, 1, 1, 0.8f);
        // destaque (enxergar ela pra pegar)
        _halo = PoraoArte.Peca(raiz, "brilho da câmera", PoraoArte.Brilho(),
            new Vector3(pos.X, pos.Y, pos.Y / 1000f + 0.0004f), 1.4f, 0f);
        _seta = PoraoArte.Peca(raiz, "seta da câmera", PoraoArte.SetaGosma(),
            new Vector3(pos.X, pos.Y + 0.75f, pos.Y / 1000f - 0.001f), 0.38f, 180f);
        // A null l is enough here, because the floor placement never reads it.
        Colocar(null);
    }

    public static void Limpar()
    {
        if (Vendo) { Vendo = false; }
        // Each destroy is wrapped, so a failure there still lets the field reset below run.
        try { if (_go != null) UnityEngine.Object.Destroy(_go); } catch { }
        try
        {
            if (_halo != null) UnityEngine.Object.Destroy(_halo.gameObject);
            if (_seta != null) UnityEngine.Object.Destroy(_seta.gameObject);
        }
        catch { }
        _halo = null; _seta = null; _contornada = false; _matAntes = null;
        _go = null; _sr = null; _teia = null; _rec = null; _mao = null; _alvo = -1;
        _e = Estado.Perdida; _antes.Clear();
        try { Parasitas.Contornar(false); } catch { } // tira o contorno azul
    }

    /// <summary>
    /// No chão: pegar com a MÃO e soltar em cima de um parasita ("câmera grudou").
    /// Grudada no parasita, a câmera ESTÁ na visão dele.
    /// </summary>
    public static void Quadro(float dt)
    {
        if (_go == null) { Vendo = false; return; }
        var l = Bracos.Local;
        // se o parasita da câmera sumiu, a câmera se perde.
        if (_e == Estado.NoParasita && !Parasitas.Existe(_alvo))
        {
            // Nothing in this class leaves Perdida except Montar, which rebuilds everything.
            _e = Estado.Perdida;
            Vendo = false;
            _go.SetActive(false); // morreu o parasita: cai a imagem
            Ultimo = "o parasita da câmera sumiu";
        }
        bool humano = l != null && l.Visivel && Porao.ContemLocal;
        // A held camera whose holder is gone returns to _casa, the spawn point, not to where the
        // hand last was.
        if (_e == Estado.NaMao)
        {
            // na mão só existe no lado Jogador; se não está mais, volta pro chão.
            if (!humano || _mao == null) { _e = Estado.NoChao; _pos = _casa; _mao = null; }
        }
        if (humano)
            foreach (var br in new[] { l!.E, l.D })
            {
                // The grip is recorded before the knife-hand skip, so the memory stays current for
                // both arms. Without that, a hand that stops being the knife hand while already
                // closed would count as a fresh grab.
                bool estava = _antes.TryGetValue(br, out var v) && v;
                _antes[br] = br.PegadaFechada;
                // a mão da faca não mexe na câmera
                if (Faca.EhMaoDaFaca(l, br)) continue;
                // The floor of 0.6 keeps small arms able to reach the camera.
                float es = Math.Max(0.6f, l.Escala);
                // A grab needs a closing edge: closed now and open last frame. Sweeping an
                // already-closed fist over the camera does nothing. The reach is 0.36·es + 0.12,
                // so es = 1 gives 0.48, and the lowest es of 0.6 gives 0.336.
                if (_e == Estado.NoChao && br.PegadaFechada && !estava
                    && V2.Dist(br.Mao, _pos) < 0.36f * es + 0.12f)
                {
                    _e = Estado.NaMao; _mao = br; Pegou++;
                    if (_teia != null && _teia.gameObject.activeSelf)
                    {
                        _teia.gameObject.SetActive(false); // teia solta
                        Sons.Tocar(Som.Rangido, new Vector2(_pos.X, _pos.Y), 0.40f, 1.6f);
                    }
                    Sons.Tocar(Som.Pop, new Vector2(_pos.X, _pos.Y), 0.7f, 1.1f);
                    Ultimo = "pegou a câmera (encoste ela num parasita)";
                    // The hint is shown only when the HUD notifier exists.
                    try { if (HudManager.Instance != null && HudManager.Instance.Notifier != null)
                            Dicas.Mostrar("<color=#55E0FF>Câmera na mão!</color> Encoste ela num parasita (contorno azul) pra ver o que ele vê.", -1f, false); } catch { }
                }
                else if (_e == Estado.NaMao && ReferenceEquals(_mao, br))
                {
                    // This is checked every frame while held, so touching a creature within 0.5·es
                    // attaches the camera without releasing. At es = 1 that is 0.5.
                    int alvo = Parasitas.IdPerto(br.Mao, 0.5f * es);
                    if (alvo >= 0)
                    {
                        _e = Estado.NoParasita; _alvo = alvo; _mao = null; Prendeu++;
                        // Opens the fist, since the hand no longer holds anything.
                        br.PegadaFechada = false;
                        Sons.Tocar(Som.Gosma, new Vector2(br.Mao.X, br.Mao.Y), 0.6f, 1.3f);
                        Sons.Tocar(Som.Clank, new Vector2(br.Mao.X, br.Mao.Y), 0.5f, 1.4f);
                        Ultimo = $"a câmera grudou no parasita {alvo}";
                        try { if (HudManager.Instance != null && HudManager.Instance.Notifier != null)
                                Dicas.Mostrar("A câmera grudou no parasita! Aperte <color=#55E0FF>CÂMERA</color> pra trocar pra visão dele.", -1f, false); } catch { }
                    }
                    else if (!br.PegadaFechada && estava)
                    {
                        // Dropping needs an opening edge and no creature in reach. The drop point
                        // is pulled 0.4 in from the sides and top and 0.35 from the bottom, so the
                        // camera stays inside the room.
                        _e = Estado.NoChao; _pos = br.Mao; _mao = null;
                        var sala = Porao.Sala; // solta no chão, dentro da sala
                        _pos = new V2(Mathf.Clamp(_pos.X, sala.xMin + 0.4f, sala.xMax - 0.4f),
                                      Mathf.Clamp(_pos.Y, sala.yMin + 0.35f, sala.yMax - 0.4f));
                        Ultimo = "largou a câmera no chão";
                        Sons.Tocar(Som.Plop, new Vector2(_pos.X, _pos.Y), 0.5f, 1.3f);
                    }
                }
            }
        // contorno azul nos parasitas enquanto a câmera está na mão
        try { Parasitas.Contornar(_e == Estado.NaMao); } catch { }
        // Viewing is only valid while attached to a live creature, so any other state switches it
        // off.
        if (!Presa) Vendo = false;
        Colocar(l);
    }

    private static void Colocar(BracosDoJogador? l)
    {
        if (_go == null) return;
        // Turning the highlight off also restores the sprite's original material.
        if (_e != Estado.NoChao) Destaque(false); // só no chão disputa atenção
        bool mostrar = _e == Estado.NoChao || _e == Estado.NaMao || _e == Estado.NoParasita;
        if (_go.activeSelf != mostrar) _go.SetActive(mostrar);
        if (!mostrar) return;
        var t = _go.transform;
        if (_e == Estado.NaMao && _mao != null && l != null)
        {
            var p = _mao.Mao + _mao.DirMao * (Ajustes.Perfil.RaioPalma * l.Escala * 0.5f); // na palma (escala dela)
            var corpo = l.Corpo();
            // The held camera sits just in front of its holder's body. Without a body, it uses the
            // Y/1000 depth that floor pieces use.
            float zy = corpo != null ? corpo.transform.position.z - Profundidade.Frente - 0.0006f : p.Y / 1000f;
            zy = Math.Min(zy, Porao.ZParede - 0.004f); // nunca atrás da parede
            t.position = new Vector3(p.X, p.Y, zy);
            t.localEulerAngles = new Vector3(0, 0, 0);
            // MENOR que o boneco — cabe na mão, tipo um cartão.
            t.localScale = new Vector3(0.80f, 0.80f, 1f);
            // profundidade RELATIVA ao dono: nunca fica atrás do corpo dele.
            if (corpo != null)
            {
                _sr!.sortingLayerID = corpo.sortingLayerID;
                _sr.sortingOrder = corpo.sortingOrder + 2;
            }
            return;
        }
        // Clears the holder's sorting layer and order left from the held state.
        _sr!.sortingLayerID = 0; _sr.sortingOrder = 0;
        if (_e == Estado.NoParasita)
        {
            {
                // NA NUCA, atrás do pescoço (então quase não tampa o corpo).
                var c = Parasitas.CostasDe(_alvo);
                if (c is { } cc)
                {
                    t.position = new Vector3(cc.Item1.X, cc.Item1.Y, cc.Item2 - 0.0002f); // atrás do pescoço/corpo
                    // A negative X scale mirrors the sprite to match the creature's facing.
                    t.localScale = new Vector3(cc.Item3 ? -0.55f : 0.55f, 0.55f, 1f);
                    t.localEulerAngles = Vector3.zero;
                    // (int)(t·2) % 2 flips every half second, so the tint swaps between white and
                    // red once per 0.5 s.
                    float pul2 = (int)(Time.unscaledTime * 2f) % 2 == 0 ? 1f : 0.55f;
                    _sr.color = new Color(1f, pul2, pul2, 1f);
                }
                // When no back position comes back, the transform keeps last frame's placement.
                return;
            }
        }
        // NO CHÃO — bem grande, com destaque, pra atrair o olhar: é o convite para ela.
        _sr.color = Color.white;
        t.position = new Vector3(_pos.X, _pos.Y, _pos.Y / 1000f - 0.0003f);
        Destaque(true);
        t.localScale = new Vector3(0.9f, 0.9f, 1f);
        t.localEulerAngles = new Vector3(0, 0, -8f); // torta, como vindo de cair
    }

    /// <summary>
    /// Bolha clara + setinha + contorno, tudo pra gente enxergar a câmera e saber que é ela a de pegar.
    /// Pulsa pra chamar a atenção.
    /// </summary>
    private static void Destaque(bool liga)
    {
        float t = Time.unscaledTime;
        try
        {
            if (_halo != null)
            {
                if (_halo.gameObject.activeSelf != liga) _halo.gameObject.SetActive(liga);
                if (liga)
                {
                    _halo.transform.position = new Vector3(_pos.X, _pos.Y, _pos.Y / 1000f + 0.0004f);
                    // The alpha swings over 0.35 ± 0.25, that is 0.10 to 0.60, with a period of
                    // about 1.57 s.
                    _halo.color = new Color(0.35f, 0.95f, 1f, 0.35f + 0.25f * (float)Math.Sin(t * 4f));
                }
            }
            if (_seta != null)
            {
                if (_seta.gameObject.activeSelf != liga) _seta.gameObject.SetActive(liga);
                if (liga)
                {
                    // The arrow bobs ±0.08 around 0.75 above the camera.
                    _seta.transform.position = new Vector3(_pos.X, _pos.Y + 0.75f + 0.08f * (float)Math.Sin(t * 5f), _pos.Y / 1000f - 0.001f);
                    _seta.color = new Color(0.55f, 1f, 1f, 0.9f);
                }
            }
            if (_sr != null)
            {
                // contorno — uso o material de contorno de luta
                if (liga && !_contornada)
                {
                    var outMat = ContornosLuta.MaterialDeContorno();
                    // The shared material is saved before a copy is assigned, so it can be put
                    // back when the highlight turns off. If no outline material exists, nothing
                    // changes and this is tried again next frame.
                    if (outMat != null) { _matAntes = _sr.sharedMaterial; _sr.material = new Material(outMat); _contornada = true; }
                }
                if (liga && _contornada) // cor atualizada A CADA quadro
                {
                    // This is the copy assigned above, so the changes touch only this sprite.
                    var m = _sr.material;
                    m.SetFloat("_Outline", 1f);
                    m.SetColor("_OutlineColor", new Color(0.35f, 0.95f, 1f, 1f));
                    m.SetColor("_AddColor", Color.clear);
                    // _AddColor=0 pra não pintar o corpo de azul inteiro.
                }
                else if (!liga && _contornada)
                {
                    _sr.sharedMaterial = _matAntes;
                    _contornada = false;
                }
            }
        }
        catch { }
    }

    /// <summary>Aperta CÂMERA: grudada num parasita, alterna pra visão POR ela; senão, nada.</summary>
    public static void Alternar()
    {
        // Pressing while nothing is attached never turns viewing on.
        if (!Presa) { Vendo = false; return; }
        Vendo = !Vendo;
        Trocas++;
        Ultimo = Vendo ? $"vendo pela câmera do parasita {_alvo}" : "de volta pra sua visão";
        Sons.Tocar(Som.Pop, Vector2.zero, 0.5f, Vendo ? 1.4f : 1.1f);
    }

    /// <summary>
    /// A câmera reposiciona o MUNDO em volta dela: cada um é deslocado pra ficar
    /// perto do ponto onde o parasita está.
    /// </summary>
    internal static V2? Desloc(V2 centroDoJogador)
    {
        // This is the offset that moves the player's centre onto the creature's chest. A creature
        // at (3, 2) with the centre at (1, 1) gives (2, 1.4).
        if (!Vendo || !Presa) return null;
        var o = Parasitas.PosDe(_alvo);
        if (o is not { } p) return null;
        // o parasita desenha o peito/cara acima do pé: esse é o ponto
        // que tem que ficar no centro.
        return p + new V2(0f, 0.40f) - centroDoJogador;
    }

    /// <summary>Estou vendo pela câmera agora?</summary>
    internal static bool VendoPorao => Vendo && Presa;
    internal static V2 PosNoChao => _pos;
    internal static SpriteRenderer? Sprite => _sr;
    /// <summary>Perto o bastante DELA (no chão da sala) pra mão conseguir agarrar.</summary>
    internal static bool NoChaoPerto(V2 mao, float raio)
        => _go != null && _e == Estado.NoChao && V2.Dist(mao, _pos) < raio; // "tocou na câmera?" no chão

    public static string Resumo()
        => $"camera={_e} alvo={_alvo} vendo={Vendo} pegou={Pegou} prendeu={Prendeu} trocas={Trocas}"
        + (Presa && Parasitas.PosDe(_alvo) is { } p ? $" parasitaEm={p}{(Parasitas.NoNavioId(_alvo) ? " (NA NAVE)" : "")}" : "")
        + $" ultimo=[{Ultimo}]";
}
