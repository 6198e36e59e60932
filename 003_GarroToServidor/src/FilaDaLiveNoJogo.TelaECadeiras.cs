/*
 * Drives two lobby features from per-frame calls: a full-screen UFO pickup overlay and letting the
 * local player sit on the lobby's spawn positions as chairs. TelaDoOvni builds the overlay through
 * MontarTelaDoOvni when QuerTelaDoOvni asks for it, animates every piece from the shared clocks
 * _telaT and _telaSai, and destroys it once the exit fade ends. PassoDoSentar refreshes the
 * highlighted seat through ContornarCadeira, moves the local player through the Assento states
 * started by Sentar and Levantar, and freezes other players in a sitting pose once they have
 * stayed on a seat. DesenharBotaoDeSentar shows a SENTAR or LEVANTAR button that calls Sentar or
 * Levantar.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GarroTo.Servidor;

internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    /// <summary>
    /// Seat states for the local player, cycling Nao, Indo, Sentado, Saindo and back to Nao;
    /// _cadeira holds a valid seat index only while the state is not Nao.
    /// </summary>
    private enum Assento { Nao, Indo, Sentado, Saindo }

    /// <summary>
    /// _telaSai is -1 while no exit runs and otherwise counts the seconds since the exit began.
    /// After the overlay closes while QuerTelaDoOvni still returns true, _telaSai stays
    /// non-negative, so the overlay does not reopen until the request has gone false once.
    /// </summary>
    private void TelaDoOvni()
    {
        bool quer = QuerTelaDoOvni();
        if (_telaOvni == null)
        {
            if (quer && _telaSai < 0f)
                MontarTelaDoOvni();
            if (!quer)
                _telaSai = -1f;
            if (_telaOvni == null)
                return;
        }

        // Capping the step at 0.05 s keeps a long frame hitch from skipping most of the short
        // animations below.
        float dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);
        _telaT += dt;
        // The exit starts once, when the overlay is no longer wanted, when the player is already
        // in the room, or as a 25 s timeout.
        if (_telaSai < 0f && (!quer || JaNaSala() || _telaT > 25f))
        {
            _telaSai = 0f;
            if (JaNaSala() && _chamadoEm >= 0f)
                Log.LogInfo("[fila] entrada: da chamada à sala em " + (Time.unscaledTime - _chamadoEm).ToString("F1") + " s");
        }
        if (_telaSai >= 0f)
            _telaSai += dt;

        // Each factor is a 0-to-1 progress value: entra fades in over 0.25 s, sai runs the exit
        // over 0.4 s, subida is a smoothstep from 0.15 s to 1.05 s, chegada is a cubic ease-out
        // over 0.5 s, and partida ramps over the 0.5 s after Disparo.
        float entra = Mathf.Clamp01(_telaT / 0.25f);
        float sai = _telaSai < 0f ? 0f : Mathf.Clamp01(_telaSai / 0.4f);
        float subida = Mathf.Clamp01((_telaT - 0.15f) / 0.9f);
        float suave = subida * subida * (3f - 2f * subida);
        float chegada = 1f - Mathf.Pow(1f - Mathf.Clamp01(_telaT / 0.5f), 3f);
        float partida = Mathf.Clamp01((_telaT - Disparo) / 0.5f);

        // The UFO drops from y 5.6 to 0.75 while bobbing, then falls by sai² × 5 during the exit
        // while its scale grows from 5.4 to 5.4 × 1.9.
        _ovniDaTela.localPosition = new Vector3(
            Mathf.Sin(_telaT * 1.7f) * 0.16f,
            Mathf.Lerp(5.6f, 0.75f, chegada) + Mathf.Sin(_telaT * 2.3f) * 0.09f - sai * sai * 5f,
            5f);
        _ovniDaTela.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(_telaT * 2.1f) * 2.2f - partida * 4f);
        _ovniDaTela.localScale = Vector3.one * (5.4f * (1f + sai * 0.9f));

        if (_euNaTela != null)
        {
            // The figure is pulled from below the screen to just under the UFO. Its spin is
            // sin(suave·π) × 300°, so it peaks at 300° halfway up and is back to 0° on arrival
            // while it shrinks to 0.62.
            _euNaTela.localPosition = Vector3.Lerp(new Vector3(0f, -2.35f, 4f), _ovniDaTela.localPosition + new Vector3(0f, -0.15f, -1f), suave);
            _euNaTela.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(suave * Mathf.PI) * 300f);
            _euNaTela.localScale = Vector3.one * Mathf.Lerp(1f, 0.62f, suave);
        }

        // Beam alpha rises over the first third of a second, holds, then fades between 1.0 s and
        // 1.3 s, topping out at 0.8.
        _raioDaTela.color = new Color(0.5f, 1f, 0.6f, Mathf.Clamp01(_telaT * 3f) * (1f - Mathf.Clamp01((_telaT - 1f) / 0.3f)) * 0.8f);
        _raioDaTela.transform.localPosition = _ovniDaTela.localPosition + new Vector3(0f, -3.3f, 1f);

        // borda is half the camera's visible width plus a 1.5 margin, so stars wrap from the left
        // edge to the right edge off screen.
        float borda = _camDaTela.orthographicSize * _camDaTela.aspect + 1.5f;
        foreach (var (estrela, velocidade) in _estrelasDaTela)
        {
            if (estrela == null)
                continue;
            Vector3 pos = estrela.transform.localPosition;
            // After partida, stars scroll up to 15.6 times faster and stretch horizontally into
            // streaks. Example: speed 1.0 at partida 1 moves 15.6 units/s with an x scale of 0.55.
            pos.x -= velocidade * (0.6f + 15f * partida) * dt;
            if (pos.x < -borda)
                pos.x = borda;
            estrela.transform.localPosition = pos;
            float rastro = 0.05f + velocidade * 0.5f * partida;
            estrela.transform.localScale = new Vector3(Mathf.Max(0.06f, rastro), 0.06f - 0.02f * partida, 1f);
        }

        // The dot count cycles 0, 1, 2, 3 every 0.3 s; at _telaT 1.0, (int)(3.33) % 4 gives three
        // dots. Before Disparo no dots are added.
        int pontos = (int)(_telaT / 0.3f) % 4;
        _textoDaTela.text = (_telaT < Disparo ? "SUA VEZ!" : "O OVNI está levando você para a sala") + new string('.', _telaT < Disparo ? 0 : pontos);
        _textoDaTela.alpha = entra * (1f - sai);
        // The pale cover ramps to alpha 0.8 over the first half of the exit (sai × 1.6) and holds
        // there.
        _escuroDaTela.color = new Color(0.75f, 1f, 0.82f, sai < 0.5f ? sai * 1.6f : 0.8f);
        _camDaTela.rect = new Rect(0f, 0f, 1f, 1f);

        // 0.42 s is just past the 0.4 s where sai reaches 1, so the overlay is destroyed only
        // after the fade is complete.
        if (_telaSai > 0.42f)
        {
            Object.Destroy(_telaOvni);
            _telaOvni = null;
            _estrelasDaTela.Clear();
            if (!quer)
                _telaSai = -1f;
        }
    }

    /// <summary>
    /// Builds the overlay on its own layer at EstudioDaTela, with its own camera. DontDestroyOnLoad
    /// keeps it alive across scene loads until TelaDoOvni destroys it.
    /// </summary>
    private void MontarTelaDoOvni()
    {
        _telaT = 0f;
        _estrelasDaTela.Clear();
        _telaOvni = new GameObject("BelreRenFila_TelaDoOvni") { layer = CamadaDaTela };
        Object.DontDestroyOnLoad(_telaOvni);
        _telaOvni.transform.position = EstudioDaTela;
        Transform raiz = _telaOvni.transform;

        var objetoDaCamera = new GameObject("Camera") { layer = CamadaDaTela };
        objetoDaCamera.transform.SetParent(raiz, false);
        objetoDaCamera.transform.localPosition = new Vector3(0f, 0f, -30f);
        _camDaTela = objetoDaCamera.AddComponent<Camera>();
        _camDaTela.orthographic = true;
        _camDaTela.orthographicSize = 3f;
        // The camera renders only CamadaDaTela, and depth 90 draws it after cameras with lower
        // depth, so the overlay covers the game view.
        _camDaTela.cullingMask = 1 << CamadaDaTela;
        _camDaTela.clearFlags = CameraClearFlags.SolidColor;
        _camDaTela.backgroundColor = new Color(0.012f, 0.016f, 0.045f);
        _camDaTela.depth = 90f;
        _camDaTela.farClipPlane = 100f;

        // Sorte01 with key "tela" and offsets 0, 200, 400 and 600 gives each of the 90 stars its
        // x, y, alpha and speed, so the starfield is the same each time. Stars span ±7 by ±3.2
        // with speeds from 0.35 to 1.75.
        for (int i = 0; i < 90; i++)
        {
            SpriteRenderer estrela = Peca(raiz, ArteDaNave.Brilho(),
                new Vector3((Sorte01("tela", i) - 0.5f) * 14f, (Sorte01("tela", i + 200) - 0.5f) * 6.4f, 12f),
                Vector3.one * 0.06f,
                new Color(0.85f, 0.95f, 1f, 0.4f + 0.6f * Sorte01("tela", i + 400)));
            estrela.sortingOrder = -5;
            _estrelasDaTela.Add((estrela, 0.35f + Sorte01("tela", i + 600) * 1.4f));
        }

        Peca(raiz, ArteDoCeu.Nuvem(), new Vector3(1.5f, 0.6f, 14f), new Vector3(13f, 9f, 1f), new Color(0.35f, 0.2f, 0.75f, 0.35f)).sortingOrder = -6;

        _ovniDaTela = Filho(raiz, "Ovni", new Vector3(0f, 5f, 5f));
        Peca(_ovniDaTela, ArteDoCeu.Ovni(), Vector3.zero, Vector3.one, Color.white).sortingOrder = 2;
        // The UFO roof sits in front with sorting order 20, above the beam (1), the UFO body (2)
        // and the rising figure.
        Peca(_ovniDaTela, ArteDoCeu.TetoDoOvni(), new Vector3(0f, 0f, -3f), Vector3.one, Color.white).sortingOrder = 20;

        _raioDaTela = Peca(raiz, ArteDoCeu.Raio(), new Vector3(0f, -2f, 6f), new Vector3(3.1f, 3.6f, 1f), new Color(0.5f, 1f, 0.6f, 0f));
        _raioDaTela.sortingOrder = 1;

        _euNaTela = Filho(raiz, "Eu", new Vector3(0f, -2.4f, 4f));
        // If building the figure throws, the empty "Eu" transform stays and the overlay still
        // opens without it.
        try
        {
            NaOrdem(8, () => Boneco(_euNaTela, Vector3.zero, new FilaApi.Linha(), 0.42f, true));
        }
        catch
        {
        }

        NaOrdem(40, () => _textoDaTela = Texto(raiz, new Vector3(0f, -2.55f, -2f), "", 2.9f, new Color(0.65f, 1f, 0.75f), TextAlignmentOptions.Center, new Vector2(10f, 0.6f), true, true));
        _textoDaTela.enableWordWrapping = false;

        _escuroDaTela = Peca(raiz, ArteDaNave.Branco(), new Vector3(0f, 0f, -5f), new Vector3(40f, 24f, 1f), new Color(0f, 0f, 0f, 0f));
        _escuroDaTela.sortingOrder = 60;

        // Children created by the helpers may not carry CamadaDaTela; without this pass the
        // camera's culling mask would leave them out.
        foreach (Transform parte in _telaOvni.GetComponentsInChildren<Transform>(true))
            parte.gameObject.layer = CamadaDaTela;

        SomDaNave.Tocar("capsula", 0.8f);
        Log.LogInfo("[fila] tela do OVNI: abriu");
    }

    private static Vector2 LugarDaCadeira(int i) => LobbyBehaviour.Instance.SpawnPositions[i];

    /// <summary>
    /// Returns the index of the spawn position nearest to p that lies strictly within raio, or -1
    /// if none does or there are no positions. raio shrinks to each better match, so later seats
    /// must be strictly closer to win.
    /// </summary>
    private static int CadeiraPerto(Vector2 p, float raio)
    {
        var lugares = LobbyBehaviour.Instance.SpawnPositions;
        int achada = -1;
        for (int i = 0; lugares != null && i < lugares.Length; i++)
        {
            float distancia = (lugares[i] - p).magnitude;
            if (distancia < raio)
            {
                raio = distancia;
                achada = i;
            }
        }
        return achada;
    }

    /// <summary>
    /// A seat counts as taken when a connected player other than the local one stands within 0.35
    /// of it.
    /// </summary>
    private static bool CadeiraOcupada(int i)
    {
        Vector2 lugar = LugarDaCadeira(i);
        foreach (PlayerControl pc in PlayerControl.AllPlayerControls)
        {
            if (pc != null && pc != PlayerControl.LocalPlayer && pc.Data != null && !pc.Data.Disconnected
                && ((Vector2)pc.transform.position - lugar).magnitude < 0.35f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Like CadeiraPerto but limited to 1.3 and skips taken seats.
    /// </summary>
    private static int CadeiraLivre(Vector2 p)
    {
        var lugares = LobbyBehaviour.Instance.SpawnPositions;
        int achada = -1;
        float melhor = 1.3f;
        for (int i = 0; lugares != null && i < lugares.Length; i++)
        {
            float distancia = (lugares[i] - p).magnitude;
            if (distancia < melhor && !CadeiraOcupada(i))
            {
                melhor = distancia;
                achada = i;
            }
        }
        return achada;
    }

    /// <summary>
    /// The spawn animation, frozen at _poseT on both the body and the skin, serves as the sitting
    /// pose. It is restarted only if it is not already playing. Seats with positive x flip the
    /// player.
    /// </summary>
    private static void PoseSentada(PlayerControl pc, Vector2 cadeira)
    {
        PlayerAnimations animacoes = pc.MyPhysics.Animations;
        bool virado = cadeira.x > 0f;
        if (pc.cosmetics.FlipX != virado)
            pc.cosmetics.SetFlipX(virado);
        if (!animacoes.IsPlayingSpawnAnimation())
        {
            animacoes.Animator.Play(animacoes.group.SpawnAnim, 1f);
            pc.cosmetics.AnimateSkinSpawn(0f);
        }
        animacoes.Animator.Time = _poseT;
        animacoes.Animator.Pause();
        var pele = pc.cosmetics.GetSkinSpriteAnim();
        if (pele != null)
        {
            pele.Time = _poseT;
            pele.Pause();
        }
    }

    /// <summary>
    /// Undoes PoseSentada by resuming both animators before switching to idle.
    /// </summary>
    private static void PoseEmPe(PlayerControl pc)
    {
        PlayerAnimations animacoes = pc.MyPhysics.Animations;
        animacoes.Animator.Resume();
        var pele = pc.cosmetics.GetSkinSpriteAnim();
        if (pele != null)
            pele.Resume();
        animacoes.PlayIdleAnimation();
        pc.cosmetics.AnimateSkinIdle();
    }

    /// <summary>
    /// z = y/1000 keeps depth ordered by height. The rigidbody position and velocity are set as
    /// well, so physics does not pull the player back.
    /// </summary>
    private static void Colocar(PlayerControl pc, Vector2 p)
    {
        pc.MyPhysics.body.velocity = Vector2.zero;
        pc.transform.position = new Vector3(p.x, p.y, p.y / 1000f);
        pc.MyPhysics.body.position = p;
    }

    /// <summary>
    /// Prefers the highlighted seat if it is still free, otherwise the nearest free seat within
    /// 1.3. Movement and the collider are turned off so the player can glide through obstacles into
    /// the seat.
    /// </summary>
    private void Sentar()
    {
        PlayerControl eu = PlayerControl.LocalPlayer;
        if (eu == null || _assento != Assento.Nao || LobbyBehaviour.Instance == null || !eu.moveable)
            return;
        int cadeira = _cadeiraMarcada >= 0 && !CadeiraOcupada(_cadeiraMarcada)
            ? _cadeiraMarcada
            : CadeiraLivre((Vector2)eu.transform.position);
        if (cadeira < 0)
            return;

        _cadeira = cadeira;
        // _antesDeSentar is kept as the spot to return to when standing; _assentoDe is the start
        // of the current glide.
        _antesDeSentar = _assentoDe = (Vector2)eu.transform.position;
        _assento = Assento.Indo;
        _assentoT = _querSair = 0f;
        eu.moveable = false;
        if (eu.Collider != null)
            eu.Collider.enabled = false;
        Log.LogInfo("[fila] cadeira " + cadeira + ": sentando");
    }

    /// <summary>
    /// Only works from Sentado. The glide back starts from the current position, and PassoDoSentar
    /// finishes the move.
    /// </summary>
    private void Levantar()
    {
        if (_assento != Assento.Sentado)
            return;
        PlayerControl eu = PlayerControl.LocalPlayer;
        _assento = Assento.Saindo;
        _assentoT = 0f;
        _assentoDe = (Vector2)eu.transform.position;
        try
        {
            eu.MyPhysics.Animations.Animator.Resume();
            var pele = eu.cosmetics.GetSkinSpriteAnim();
            if (pele != null)
                pele.Resume();
        }
        catch
        {
        }
        Log.LogInfo("[fila] cadeira " + _cadeira + ": levantando");
    }

    /// <summary>
    /// The state is reset before the null check, so a missing local player still leaves the seat
    /// released. Movement is given back only while NaveAberta is false.
    /// </summary>
    private void SoltarCadeira()
    {
        if (_assento == Assento.Nao)
            return;
        _assento = Assento.Nao;
        _cadeira = -1;
        PlayerControl eu = PlayerControl.LocalPlayer;
        if (eu == null)
            return;
        if (eu.Collider != null)
            eu.Collider.enabled = true;
        if (!NaveAberta)
            eu.moveable = true;
        try
        {
            PoseEmPe(eu);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Picks the seat to highlight, with hysteresis: the previous seat is kept while it is free and
    /// no more than 0.08 farther than the new nearest. Example: previous seat at 0.50 and new at
    /// 0.45 gives 0.50 &lt; 0.53, so the previous one stays.
    /// </summary>
    private void ContornarCadeira()
    {
        int cadeira = -1;
        if (NoLobby() && LobbyBehaviour.Instance != null && PlayerControl.LocalPlayer != null && !NaveAberta
            && ExileController.Instance == null && _assento == Assento.Nao && PlayerControl.LocalPlayer.moveable)
            cadeira = CadeiraLivre((Vector2)PlayerControl.LocalPlayer.transform.position);

        if (cadeira >= 0 && _cadeiraMarcada >= 0 && cadeira != _cadeiraMarcada && !CadeiraOcupada(_cadeiraMarcada))
        {
            Vector2 eu = (Vector2)PlayerControl.LocalPlayer.transform.position;
            if ((LugarDaCadeira(_cadeiraMarcada) - eu).magnitude < (LugarDaCadeira(cadeira) - eu).magnitude + 0.08f)
                cadeira = _cadeiraMarcada;
        }
        _cadeiraMarcada = cadeira;

        if (cadeira < 0)
        {
            if (_contornoDaCadeira != null)
                _contornoDaCadeira.enabled = false;
            return;
        }

        // The outline object is created once and then only hidden, moved or shown.
        if (_contornoDaCadeira == null)
        {
            var contorno = new GameObject("BelreRenFila_ContornoDaCadeira") { layer = 0 };
            _contornoDaCadeira = contorno.AddComponent<SpriteRenderer>();
            _contornoDaCadeira.sprite = ArteDaCadeira.Contorno();
        }

        Vector2 lugar = LugarDaCadeira(cadeira);
        bool virado = lugar.x > 0f;
        _contornoDaCadeira.enabled = true;
        _contornoDaCadeira.flipX = virado;
        // _ajusteDaCadeira.x is mirrored for right-side seats so the outline lines up with the
        // flipped sprite.
        _contornoDaCadeira.transform.position = new Vector3(
            lugar.x + (virado ? -_ajusteDaCadeira.x : _ajusteDaCadeira.x),
            lugar.y + _ajusteDaCadeira.y,
            0.05f);
        // pulso swings between 0 and 1, moving the tint toward orange and raising alpha from 0.75
        // to 1.
        float pulso = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
        _contornoDaCadeira.color = new Color(1f, 0.95f - 0.1f * pulso, 0.75f - 0.4f * pulso, 0.75f + 0.25f * pulso);
    }

    /// <summary>
    /// The outline refreshes every 0.06 s and other players are checked every 0.1 s, both on
    /// unscaled time; the glide timer uses scaled Time.deltaTime.
    /// </summary>
    private void PassoDoSentar()
    {
        if (Time.unscaledTime >= _proxContorno)
        {
            _proxContorno = Time.unscaledTime + 0.06f;
            ContornarCadeira();
        }

        // Leaving the lobby or losing the local player releases the seat, forgets all tracked
        // players and hides the button.
        if (!NoLobby() || LobbyBehaviour.Instance == null || PlayerControl.LocalPlayer == null)
        {
            SoltarCadeira();
            _sentadosNaTela.Clear();
            _naCadeiraDesde.Clear();
            Sumir(_botaoSentar);
            return;
        }

        PlayerControl eu = PlayerControl.LocalPlayer;
        if (_assento != Assento.Nao)
        {
            _assentoT += Time.deltaTime;
            Vector2 cadeira = LugarDaCadeira(_cadeira);
            switch (_assento)
            {
                case Assento.Indo:
                {
                    // A 0.28 s smoothstep glide with a hop of up to 0.18 at its midpoint ends by
                    // pinning the player exactly on the seat.
                    float t = Mathf.Clamp01(_assentoT / 0.28f);
                    Colocar(eu, Vector2.Lerp(_assentoDe, cadeira, t * t * (3f - 2f * t)) + new Vector2(0f, 0.18f * Mathf.Sin(t * Mathf.PI)));
                    if (t >= 1f)
                    {
                        Colocar(eu, cadeira);
                        _assento = Assento.Sentado;
                    }
                    break;
                }
                case Assento.Sentado:
                {
                    // While seated, the player is re-pinned every frame and movement stays off.
                    // Standing takes a joystick push above 0.5 held for more than 0.2 s, ignored
                    // while the chat is open or NaveAberta is true.
                    Colocar(eu, cadeira);
                    eu.moveable = false;
                    PoseSentada(eu, cadeira);
                    HudManager hud = DestroyableSingleton<HudManager>.Instance;
                    Vector2 direcao = Vector2.zero;
                    try
                    {
                        if (!NaveAberta && hud.joystick != null && (hud.Chat == null || !hud.Chat.IsOpenOrOpening))
                            direcao = hud.joystick.DeltaL;
                    }
                    catch
                    {
                    }
                    _querSair = direcao.magnitude > 0.5f ? _querSair + Time.deltaTime : 0f;
                    if (_querSair > 0.2f)
                        Levantar();
                    break;
                }
                case Assento.Saindo:
                {
                    // After a 0.1 s pause, a 0.45 s smoothstep glide with a 0.2 hop returns the
                    // player to where they stood before sitting.
                    float t = Mathf.Clamp01((_assentoT - 0.1f) / 0.45f);
                    Colocar(eu, Vector2.Lerp(_assentoDe, _antesDeSentar, t * t * (3f - 2f * t)) + new Vector2(0f, 0.2f * Mathf.Sin(t * Mathf.PI)));
                    if (t >= 1f)
                    {
                        Colocar(eu, _antesDeSentar);
                        SoltarCadeira();
                    }
                    break;
                }
            }
        }

        if (Time.unscaledTime < _proxOutros)
            return;
        _proxOutros = Time.unscaledTime + 0.1f;

        foreach (PlayerControl outro in PlayerControl.AllPlayerControls)
        {
            if (outro == null || outro == eu || outro.Data == null || outro.MyPhysics == null)
                continue;
            byte id = outro.PlayerId;
            // Another player counts as seated after staying within 0.07 of a seat for 0.5 s. The
            // timer restarts while their spawn animation plays unless they are already marked
            // seated, since PoseSentada itself plays that animation.
            int perto = CadeiraPerto((Vector2)outro.transform.position, 0.07f);
            bool sentado = _sentadosNaTela.Contains(id);
            if (perto >= 0)
            {
                if (!sentado && outro.MyPhysics.Animations.IsPlayingSpawnAnimation())
                    _naCadeiraDesde[id] = Time.time;
                else if (!_naCadeiraDesde.TryGetValue(id, out float desde))
                    _naCadeiraDesde[id] = Time.time;
                else if (Time.time - desde >= 0.5f)
                {
                    // Once marked, this branch runs again on each 0.1 s pass while they stay, so
                    // the frozen pose is re-applied.
                    _sentadosNaTela.Add(id);
                    PoseSentada(outro, LugarDaCadeira(perto));
                }
            }
            else
            {
                // Moving off the seat clears the timer and, for a player marked seated, restores
                // the standing pose.
                _naCadeiraDesde.Remove(id);
                if (sentado)
                {
                    _sentadosNaTela.Remove(id);
                    PoseEmPe(outro);
                }
            }
        }
    }

    /// <summary>
    /// The label is LEVANTAR while seated and SENTAR while standing near a free seat, otherwise the
    /// button is hidden. The contents below are built only when Refazer returns true.
    /// </summary>
    private void DesenharBotaoDeSentar(Transform hud)
    {
        string? rotulo = null;
        if (NoLobby() && LobbyBehaviour.Instance != null && PlayerControl.LocalPlayer != null && !NaveAberta && ExileController.Instance == null)
        {
            if (_assento == Assento.Sentado)
                rotulo = "LEVANTAR";
            else if (_assento == Assento.Nao && PlayerControl.LocalPlayer.moveable && CadeiraLivre((Vector2)PlayerControl.LocalPlayer.transform.position) >= 0)
                rotulo = "SENTAR";
        }

        if (rotulo == null)
        {
            Sumir(_botaoSentar);
            return;
        }
        if (!Refazer(_botaoSentar, hud, "BelreRenFila_Sentar", rotulo))
            return;

        Transform raiz = _botaoSentar.Raiz.transform;
        Transform icone = Filho(raiz, "Icone", new Vector3(0f, 0.12f, 0f));
        icone.gameObject.layer = raiz.gameObject.layer;
        icone.localScale = Vector3.one * 0.95f;
        SpriteRenderer desenho = icone.gameObject.AddComponent<SpriteRenderer>();
        // The icon is chosen by whether the label is LEVANTAR.
        desenho.sprite = ArteDaCadeira.De(rotulo == "LEVANTAR");
        desenho.sortingOrder = _ordem;

        ComContorno(Texto(raiz, new Vector3(0f, -0.46f, -0.02f), rotulo, 2.6f, Branco, TextAlignmentOptions.Center, new Vector2(1.6f, 0.36f), true, true)).enableWordWrapping = false;

        BoxCollider2D caixa = raiz.gameObject.AddComponent<BoxCollider2D>();
        caixa.size = new Vector2(1.1f, 1.25f);
        PassiveButton botao = raiz.gameObject.AddComponent<PassiveButton>();
        botao.Colliders = new Il2CppReferenceArray<Collider2D>(new Collider2D[] { caixa });
        botao.OnClick = new Button.ButtonClickedEvent();
        botao.OnMouseOver = new UnityEvent();
        botao.OnMouseOut = new UnityEvent();
        botao.OnMouseOver.AddListener((UnityAction)new Action(() =>
        {
            if (icone != null)
                icone.localScale = Vector3.one * 1.05f;
        }));
        botao.OnMouseOut.AddListener((UnityAction)new Action(() =>
        {
            if (icone != null)
                icone.localScale = Vector3.one * 0.95f;
        }));

        // The click handler reads _assento when it runs rather than the label, and the same action
        // is registered both on the button and in _toques with its collider.
        Action disparo = UmDisparo(() =>
        {
            SomDaNave.Tocar("clique", 0.8f);
            if (_assento == Assento.Sentado)
                Levantar();
            else
                Sentar();
        });
        botao.OnClick.AddListener((UnityAction)new Action(() => disparo()));
        _toques.Add((caixa, disparo));

        Ancorar(_botaoSentar.Raiz, AspectPosition.EdgeAlignments.LeftTop, new Vector3(2.15f, 0.78f, -40f));
    }
}
