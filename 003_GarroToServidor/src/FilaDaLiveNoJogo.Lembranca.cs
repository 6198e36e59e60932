/*
 * Shows two recorded scenes from the match. The first is a "lost in space" exit, where the ejected
 * figure drifts, shrinks and fades into a star. The second is a "memory" replay fetched from the
 * server, where a JSON package with base64 position frames becomes a stage of dressed actors on a
 * real map. The replay moves through a scene field (`_cena`): requesting, entering, loading,
 * steps, then the later report, meeting and ejection stages. `PassoDaLembranca` advances it each
 * frame while `MontarPalco` and `DesmontarPalco` build and tear down the shared stage objects.
 * `LembrancaChegou` must run before any stepping, because stepping closes the scene when `_lem` or
 * `_palco` is missing.
 */
using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;

namespace GarroTo.Servidor
{
    internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
    {
        private void ExilioSePerdendo()
        {
            // Nothing runs unless an exile scene exists, it is marked as lost, and its player is
            // still present.
            if (_exilio == null || !_seraPerdido || _exilio.Player == null) return;
            Transform p = _exilio.Player.transform;

            // The first branch keeps measuring until the threshold below is reached, then takes
            // over the player transform in a single frame.
            if (!_exilioPronto)
            {
                // Enquanto o jogo ainda anima a ejeção, mede-se a velocidade e o giro de quem sai, para continuar o voo
                // dali sem tranco.
                float dtA = Mathf.Max(0.001f, Time.deltaTime);
                Vector3 posA = p.localPosition;
                float angA = p.localEulerAngles.z;
                if (_exilioMediu)
                {
                    // Each new velocity sample is blended 30% into the running value, so one jerky
                    // frame moves the estimate only a little.
                    _exilioVel = Vector3.Lerp(_exilioVel, (posA - _exilioAntes) / dtA, 0.3f);
                    _exilioAngVel = Mathf.Lerp(_exilioAngVel, Mathf.DeltaAngle(_exilioAngAntes, angA) / dtA, 0.3f);
                }
                _exilioMediu = true;
                _exilioAntes = posA;
                _exilioAngAntes = angA;
                // Takeover waits until `_exilioT` passes 0.2 plus 42% of the exile duration. For
                // example, a duration of 3 waits until 1.46.
                if (_exilioT < 0.2f + _exilio.Duration * 0.42f) return;
                _exilioPronto = true;
                _perdendoT = 0f;
                _exilioDe = posA;
                _exilioAng = angA;
                _exilioVel.z = 0f;
                // A start outside the ±3.4 by ±2.4 box is pulled to its edge and loses its
                // velocity, so the drift does not begin off screen and keep flying outward.
                if (Math.Abs(posA.x) > 3.4f || Math.Abs(posA.y) > 2.4f)
                {
                    _exilioDe = new Vector3(Mathf.Clamp(posA.x, -3.4f, 3.4f),
                        Mathf.Clamp(posA.y, -2.4f, 2.4f), posA.z);
                    _exilioVel = Vector3.zero;
                }
                // Speed is capped at 4 and spin at ±240 degrees per second. Any spin slower than
                // 40 is replaced by a steady -70, so the figure still visibly tumbles.
                _exilioVel = Vector3.ClampMagnitude(_exilioVel, 4.0f);
                _exilioAngVel = Mathf.Clamp(_exilioAngVel, -240f, 240f);
                if (Math.Abs(_exilioAngVel) < 40f) _exilioAngVel = -70f;
                _exilioEscala = p.localScale;

                // Junto de quem sai, um rastro de brilho e uma estrela que acende no fim, mais o aviso escrito.
                _exilioExtra = Filho(_exilio.transform, "BelreRenFila_SePerdendo", Vector3.zero);
                int camada = p.gameObject.layer;
                _exilioExtra.gameObject.layer = camada;
                _exilioRastro = Peca(_exilioExtra, ArteDaNave.Brilho(), Vector3.zero, Vector3.one, C(0.4f, 0.85f, 1f, 0f));
                _exilioRastro.gameObject.layer = camada;
                _exilioRastro.sortingOrder = -1;
                _exilioEstrela = Peca(_exilioExtra, ArteDaNave.Brilho(), Vector3.zero, Vector3.zero, C(0.9f, 0.98f, 1f, 0f));
                _exilioEstrela.gameObject.layer = camada;
                // The caption is clipped to 40 characters of the leaving player's name. It starts
                // fully transparent and fades in near the end of this method.
                NaOrdem(20, () =>
                {
                    _exilioTexto = Texto(_exilioExtra, new Vector3(0f, -1.35f, -6f),
                        TextoPuro.De(_quemSai, 40) + " ficou perdido no espaço para sempre...",
                        2.6f, C(0.5f, 0.9f, 1f, 0f), TextAlignmentOptions.Center, new Vector2(9f, 0.5f), true, false);
                });
                _exilioTexto.enableWordWrapping = false;
                SomDaNave.Tocar("viagem", 0.5f);
            }

            _perdendoT += Time.deltaTime;
            // `f` runs from 0 to 1 over five seconds of drift.
            float f = Mathf.Clamp01(_perdendoT / 5f);
            // The target sits 2.2 to the right, clamped to -2.4..2.8, at a fixed height of 1.5. A
            // start x of 1 gives 3.2, which clamps to 2.8.
            Vector3 alvo = new Vector3(Mathf.Clamp(_exilioDe.x + 2.2f, -2.4f, 2.8f), 1.5f, _exilioDe.z);
            float f2 = f * f, f3 = f2 * f;
            // This is a cubic Hermite curve from the start to the target. The start tangent is the
            // measured velocity times 5 s times 0.45, and the end tangent is zero, so the motion
            // leaves at the measured speed and settles without overshoot. At f = 0.5 both
            // endpoints weigh 0.5 and the velocity weighs 0.125 × 2.25.
            Vector3 pos = (2f * f3 - 3f * f2 + 1f) * _exilioDe
                        + (f3 - 2f * f2 + f) * 5f * 0.45f * _exilioVel
                        + (-2f * f3 + 3f * f2) * alvo;
            // Scale falls from 1 at f = 0, to about 0.22 at f = 0.5, to 1/12 at f = 1. `ainda` is
            // the complement used to shrink the trail.
            float bolha = 1f / (1f + 11f * f2 * (1.6f - 0.6f * f));
            float ainda = 1f - bolha;
            p.localPosition = pos;
            p.localScale = _exilioEscala * bolha;
            // Spin slows to 45% of its speed by the end.
            _exilioAng += _exilioAngVel * Mathf.Lerp(1.0f, 0.45f, f) * Time.deltaTime;
            p.localRotation = Quaternion.Euler(0f, 0f, _exilioAng);
            Transform pai = p.parent;
            // The player position is local, so it is converted through the parent to place the
            // world-positioned trail and star.
            Vector3 no = pai != null ? pai.TransformPoint(pos) : pos;
            _exilioRastro.transform.position = new Vector3(no.x, no.y, no.z + 0.5f);
            _exilioRastro.transform.localScale = Vector3.one * Mathf.Lerp(2.4f, 0.4f, ainda);
            // The trail's alpha reaches its full 0.22 within the first quarter of the drift.
            _exilioRastro.color = C(0.4f, 0.85f, 1f, 0.22f * Mathf.Clamp01(f * 4f));
            // The star only lights in the last 28% of the drift. For example, f = 0.86 gives half
            // brightness, and the size then pulses with a sine at 9 rad/s.
            float cal = Mathf.Clamp01((f - 0.72f) / 0.28f);
            _exilioEstrela.transform.position = new Vector3(no.x, no.y, no.z - 0.2f);
            float tam = cal * (0.28f + 0.14f * Mathf.Sin(_perdendoT * 9f));
            _exilioEstrela.transform.localScale = new Vector3(tam, tam, 1f);
            _exilioEstrela.color = C(0.9f, 0.98f, 1f, cal);
            if (_exilioTexto != null)
                _exilioTexto.alpha = Mathf.Clamp01((_perdendoT - 0.7f) / 0.8f);
        }

        // --- a lembrança ---------------------------------------------------------------------------------------------

        private bool NaLembranca => _cena != Cena.Nada;

        // Lê o pacote da lembrança; se vier torto, avisa no log e devolve nada.
        private static Lembranca LerLembranca(string corpo, string perdido)
        {
            // `I` returns the fallback unless the property exists and fits in an Int32. `T`
            // returns the cleaned text cut to `max`, or an empty string.
            static int I(System.Text.Json.JsonElement g, string w, int x)
                => g.TryGetProperty(w, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out int z)
                    ? z : x;
            static string T(System.Text.Json.JsonElement g, string w, int max)
                => g.TryGetProperty(w, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                    ? TextoPuro.De(v.GetString(), max) : "";
            // Missing required keys such as "jogadores", "quadros", "mortes" or "votos" throw
            // inside `GetProperty`. Bad base64 also throws. Both are caught below, logged and
            // turned into null.
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(corpo);
                var r = doc.RootElement;
                var l = new Lembranca
                {
                    Perdido = perdido,
                    Mapa = I(r, "mapa", 0),
                    DuracaoMs = I(r, "duracaoMs", 0),
                    PassoMs = Math.Max(50, I(r, "passoMs", 200)),
                    Chamou = I(r, "chamou", -1),
                    Corpo = I(r, "corpo", -1),
                    Ejetado = I(r, "ejetado", -1)
                };
                // At most 100 players are read. `MortoAntes` is filled in step with `Gente`, so
                // index i means the same player in both lists.
                foreach (var g in r.GetProperty("jogadores").EnumerateArray())
                {
                    if (l.Gente.Count >= 100) break;
                    l.Gente.Add(new FilaApi.Perdido
                    {
                        Id = "j",
                        Nome = T(g, "nome", 20),
                        Cor = I(g, "cor", 0),
                        Chapeu = T(g, "chapeu", 60),
                        Roupa = T(g, "roupa", 60),
                        Visor = T(g, "visor", 60),
                        Impostor = g.TryGetProperty("impostor", out var im) && im.ValueKind == System.Text.Json.JsonValueKind.True
                    });
                    l.MortoAntes.Add(g.TryGetProperty("morto", out var mo) && mo.ValueKind == System.Text.Json.JsonValueKind.True);
                }
                int n = l.Gente.Count;
                byte[] crus = Convert.FromBase64String(r.GetProperty("quadros").GetString() ?? "");
                // This rejects the package, without a log line, when there are no players, when
                // the ejected index is outside the list, or when there is not even one full frame
                // of bytes.
                if (n == 0 || l.Ejetado < 0 || l.Ejetado >= n || crus.Length < n * 4) return null;
                // Each frame holds an x and a y Int16 for every player, which is 4 bytes each. For
                // example, 10 players and 4000 bytes give 100 frames and 2000 shorts, and any
                // leftover bytes are ignored.
                l.Quadros = crus.Length / (n * 4);
                l.Pos = new short[l.Quadros * n * 2];
                // `BlockCopy` copies raw bytes, so the shorts are read in the host's byte order.
                Buffer.BlockCopy(crus, 0, l.Pos, 0, l.Pos.Length * 2);
                // The duration is capped at the time of the last frame. For example, 100 frames at
                // 200 ms cap it at 19800 ms.
                l.DuracaoMs = Math.Min(l.DuracaoMs, (l.Quadros - 1) * l.PassoMs);
                foreach (var m in r.GetProperty("mortes").EnumerateArray())
                {
                    int vi = I(m, "vitima", -1);
                    // Deaths need a valid victim index and stop at 100 entries. The killer index
                    // is kept as read.
                    if (vi < 0 || vi >= n || l.Mortes.Count >= 100) continue;
                    l.Mortes.Add((I(m, "ms", 0), vi, I(m, "assassino", -1)));
                }
                foreach (var v in r.GetProperty("votos").EnumerateArray())
                {
                    int de = I(v, "de", -1), em = I(v, "em", -1);
                    // The voter must be a valid index. A negative target passes this check, and
                    // only targets at or above the player count are dropped.
                    if (de < 0 || de >= n || em >= n || l.Votos.Count >= 100) continue;
                    l.Votos.Add((de, em));
                }
                if (r.TryGetProperty("falas", out var fa) && fa.ValueKind == System.Text.Json.JsonValueKind.Array)
                    foreach (var f in fa.EnumerateArray())
                    {
                        // Up to three non-empty string lines are kept, each cleaned, cut to 120
                        // characters and trimmed.
                        if (f.ValueKind != System.Text.Json.JsonValueKind.String || l.Falas.Count >= 3) continue;
                        string fala = TextoPuro.De(f.GetString(), 120).Trim();
                        if (fala.Length > 0) l.Falas.Add(fala);
                    }
                return l;
            }
            catch (Exception e)
            { Log.LogWarning($"[fila] lembrança: {e.GetType().Name}: {e.Message}"); return null; }
        }

        private void VerLembranca(string id)
        {
            // Only one memory at a time, and only for a lost person currently listed on screen.
            if (NaLembranca || !_perdidos.ContainsKey(id)) return;
            _cena = Cena.Pedindo;
            Avisar("Buscando as lembranças...");
            FilaApi.Lembranca(ListaDaNave()?.Id ?? "", id, r =>
            {
                // Once the scene has left `Pedindo`, for example because it was closed while
                // waiting, the late reply is dropped.
                if (_cena != Cena.Pedindo) return;
                // A 400 reply passes the server's problem text to the user. Any other failure
                // leaves it null, so the generic message shows.
                if (r.Codigo == 200) LembrancaChegou(LerLembranca(r.Corpo, id), null);
                else LembrancaChegou(null, r.Codigo == 400 ? r.Problema : null);
            });
        }

        private void LembrancaChegou(Lembranca l, string problema)
        {
            // The scene is abandoned if parsing failed, the ship view closed meanwhile, or the
            // lost person's on-screen entry or its root is gone.
            if (l == null || !NaveAberta || !_perdidos.TryGetValue(l.Perdido, out PerdidoNaTela pt) || pt.Raiz == null)
            {
                _cena = Cena.Nada;
                Avisar(problema ?? "Ninguém lembra dos últimos momentos dessa pessoa.");
                return;
            }
            _lem = l;
            // A map value of 3 is looked up as 0. An unknown map makes `FindIndex` return -1,
            // which `Math.Max` turns into the first entry.
            _mapaDaCena = Math.Max(0, Array.FindIndex(MapasDaFila, m => m.m == (l.Mapa == 3 ? 0 : l.Mapa)));
            FecharCartaoDaNave();
            _aviso = null;
            _cena = Cena.Entrando;
            _cenaT = 0f;
            _cenaVel = 1f;
            _cenaParada = false;
            _mortesTocadas = 0;
            SomDaNave.Tocar("carregar", 0.8f);
            // The camera travels toward the lost person's marker while the stage is built off to
            // the side at `Teatro`.
            Viajar(pt.Raiz.position, 0.35f, 1.15f, null, 0);
            MontarPalco();
        }

        // O palco da cena: o mapa, os atores vestidos como estavam, a visão por cima e a moldura com as faixas.
        private void MontarPalco()
        {
            // Tearing down first lets this method run again without leaving a previous stage
            // behind.
            DesmontarPalco();
            var r = MapasDaFila[_mapaDaCena];
            _palco = Filho(_nave.transform, "Palco", Teatro);
            // The real map sits at z = 20 behind the actors. The vision overlay at z = -20 with
            // sorting order 300 draws over them.
            _mapaDoTeatro = new MapaReal(r.m, r.lugar, Filho(_palco, "Mapa", new Vector3(0f, 0f, 20f)), 1f);
            // Actors are added in package order, so `_atores[i]` matches `Gente[i]` and the frame
            // index i.
            for (int i = 0; i < _lem.Gente.Count; i++)
                _atores.Add(MontarAtor(_lem.Gente[i], i == _lem.Ejetado));
            _visao = Peca(_palco, ArteDoCeu.Visao(), new Vector3(0f, 0f, -20f), new Vector3(30f, 30f, 1f), Color.white);
            _visao.sortingOrder = 300;
            _moldura = Filho(_ui, "MolduraDaLembranca", new Vector3(0f, 0f, 4f));

            NaOrdem(580, () =>
            {
                _faixaCima = Faixa(3.35f);
                _faixaBaixo = Faixa(-3.35f);
                // Uma folha vermelha que cobre a tela e some aos poucos, para o clarão das mortes.
                _flashDaMorte = Peca(_moldura, ArteDaNave.Branco(), new Vector3(0f, 0f, 0.5f),
                    new Vector3(40f, 24f, 1f), new Color(0.8f, 0.02f, 0.05f, 0f));
                _flashDaMorte.gameObject.layer = _moldura.gameObject.layer;
                // The death flash sorts at 575, below the black bars at 585, so the letterbox
                // stays on top.
                _flashDaMorte.sortingOrder = 575;
            });
        }

        private SpriteRenderer Faixa(float y)
        {
            var f = Peca(_moldura, ArteDaNave.Branco(), new Vector3(0f, y, 0f),
                new Vector3(40f, 1.7f, 1f), Color.black);
            f.gameObject.layer = _moldura.gameObject.layer;
            f.sortingOrder = 585;
            return f;
        }

        private GameObject Inativo()
        {
            // This is created lazily and kept across scene loads. Prefabs instantiated under this
            // inactive parent stay inactive, so their components do not wake before being
            // stripped.
            if (_inativo == null)
            {
                _inativo = new GameObject("BelreRenNave_Molde") { hideFlags = HideFlags.DontSave };
                _inativo.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_inativo);
            }
            return _inativo;
        }

        private Ator MontarAtor(FilaApi.Perdido g, bool principal)
        {
            var a = new Ator { Raiz = Filho(_palco, "Ator", Vector3.zero), Antes = new Vector2(9999f, 9999f) };
            try
            {
                PlayerControl pc = UnityEngine.Object.Instantiate(AmongUsClient.Instance.PlayerPrefab, Inativo().transform);
                GameObject corpo = pc.gameObject;
                a.Roupa = pc.cosmetics;
                a.Anim = pc.MyPhysics != null ? pc.MyPhysics.Animations : corpo.GetComponentInChildren<PlayerAnimations>(true);
                // Colliders and most behaviours are removed so the copy is only a visual puppet.
                // Animation and cosmetic components are kept.
                foreach (var c in corpo.GetComponentsInChildren<Collider2D>(true)) UnityEngine.Object.DestroyImmediate(c);
                // Three passes retry behaviours that failed to destroy earlier. `PlayerControl`
                // survives the first pass and goes in a later one, after the others have been
                // removed. A failure on one component does not stop the loop.
                for (int p = 0; p < 3; p++)
                    foreach (var mb in corpo.GetComponents<MonoBehaviour>())
                    {
                        if (mb == null) continue;
                        string n = mb.GetIl2CppType().Name;
                        if (n == "PlayerAnimations" || n == "CosmeticsLayer" || n == "SpriteAnim"
                            || n == "SpriteAnimNodes" || n == "SpriteAnimNodeSync") continue;
                        if (p == 0 && n == "PlayerControl") continue;
                        try { UnityEngine.Object.DestroyImmediate(mb); } catch { }
                    }
                foreach (var rb in corpo.GetComponentsInChildren<Rigidbody2D>(true)) UnityEngine.Object.DestroyImmediate(rb);
                corpo.name = "BelreRenNave_Boneco";
                corpo.transform.SetParent(a.Raiz, false);
                corpo.transform.localPosition = Vector3.zero;
                corpo.SetActive(true);
                Vestir(a, g, principal);
            }
            catch (Exception e)
            {
                // The warning is logged once per run. The actor then falls back to a `Boneco`
                // drawn under the same root, and `Roupa` and `Anim` are nulled so the animation
                // and flip calls skip it.
                if (!_avisouBoneco) { _avisouBoneco = true; Log.LogWarning($"[fila] ator: {e.GetType().Name}: {e.Message}"); }
                a.Roupa = null; a.Anim = null;
                NaOrdem(0, () => Boneco(a.Raiz, Vector3.zero, new FilaApi.Linha { Nome = g.Nome, Cor = g.Cor, Chapeu = g.Chapeu, Roupa = g.Roupa, Visor = g.Visor },
                    0.36f, false));
            }
            return a;
        }

        private static void Vestir(Ator a, FilaApi.Perdido g, bool principal)
        {
            // An out-of-range colour is clamped into the palette, and empty cosmetic ids fall back
            // to the game's "none" ids.
            int cor = Mathf.Clamp(g.Cor, 0, Palette.PlayerColors.Length - 1);
            var roupa = a.Roupa;
            roupa.EnsureInitialized(PlayerBodyTypes.Normal);
            // An animation group is picked when none is set, since `Animar` needs `group` and its
            // animator.
            if (a.Anim != null && a.Anim.group == null && a.Anim.animationGroups != null && a.Anim.animationGroups.Count > 0)
                a.Anim.group = a.Anim.animationGroups[0];
            if (a.Anim != null) a.Anim.SetBodyType(PlayerBodyTypes.Normal, roupa.FlippedCosmeticOffset, roupa.NormalCosmeticOffset);
            roupa.SetColor(cor);
            roupa.SetHat(string.IsNullOrEmpty(g.Chapeu) ? "hat_NoHat" : g.Chapeu, cor);
            roupa.SetVisor(string.IsNullOrEmpty(g.Visor) ? "visor_EmptyVisor" : g.Visor, cor);
            roupa.SetSkin(string.IsNullOrEmpty(g.Roupa) ? "skin_None" : g.Roupa, cor, null);
            roupa.SetName(g.Nome);
            // The ejected person's name is drawn in gold and everyone else's in white. The name
            // sits higher when a hat is worn.
            roupa.SetNameColor(principal ? new Color(1f, 0.85f, 0.25f) : Color.white);
            roupa.ToggleName(true);
            roupa.SetNamePosition(new Vector3(0f, (string.IsNullOrEmpty(g.Chapeu) || g.Chapeu == "hat_NoHat") ? 0.8f : 1.05f, -0.5f));
            if (roupa.colorBlindText != null) roupa.colorBlindText.gameObject.SetActive(false);
            roupa.SetEnabledColorblind(false);
            roupa.SetForcedVisible(true);
            roupa.SetPetVisible(false);
            // Child sprites whose names contain glow, scan or shield are hidden so only the body
            // and cosmetics show.
            foreach (var sr in a.Raiz.GetComponentsInChildren<SpriteRenderer>(true))
                if (sr != null && (sr.name.ToLowerInvariant().Contains("glow") || sr.name.ToLowerInvariant().Contains("scan") || sr.name.ToLowerInvariant().Contains("shield")))
                    sr.gameObject.SetActive(false);
            a.Vestido = true;
            // Forcing idle here sets the initial pose even though `Andando` already starts false.
            Animar(a, false, true);
        }

        // Troca a animação do ator entre parado e correndo, com a roupa acompanhando.
        private static void Animar(Ator a, bool anda, bool forcar = false)
        {
            // Without `forcar`, the animation only restarts when the state actually changes, so
            // calling this every frame does not reset the run cycle.
            if (a.Anim == null || a.Roupa == null || (!forcar && a.Andando == anda)) return;
            a.Andando = anda;
            try
            {
                var grupo = a.Anim.group;
                if (grupo == null || grupo.SpriteAnimator == null) return;
                grupo.SpriteAnimator.Play(anda ? grupo.RunAnim : grupo.IdleAnim, 1f);
                if (anda) a.Roupa.AnimateSkinRun();
                else a.Roupa.AnimateSkinIdle();
            }
            catch { }
        }

        private void Virar(Ator a, bool esquerda)
        {
            // The flip is only sent on a change. Actors without a `Roupa`, such as the fallback
            // puppets, are skipped.
            if (a.Esquerda == esquerda || a.Roupa == null) return;
            a.Esquerda = esquerda;
            try { a.Roupa.SetFlipX(esquerda); } catch { }
        }

        // Desfaz tudo o que o palco montou e devolve a tela cheia do jogo ao normal.
        private void DesmontarPalco()
        {
            FecharAviso();
            _baloes.Clear();
            // When an ejection scene was shown, the HUD's full-screen sprite is restored: cleared,
            // hidden and left enabled for the game's own use.
            if (_exilioDaLembranca != null)
            {
                UnityEngine.Object.Destroy(_exilioDaLembranca.gameObject);
                try
                {
                    SpriteRenderer tela = DestroyableSingleton<HudManager>.Instance.FullScreen;
                    if (tela != null)
                    {
                        tela.color = Color.clear;
                        tela.gameObject.SetActive(false);
                        tela.enabled = true;
                    }
                }
                catch { }
            }
            _exilioDaLembranca = null;
            // Every field is nulled after destruction, so the later null checks and a second call
            // are harmless.
            _mapaDoTeatro?.Soltar();
            _mapaDoTeatro = null;
            if (_palco != null) UnityEngine.Object.Destroy(_palco.gameObject);
            _palco = null;
            if (_moldura != null) UnityEngine.Object.Destroy(_moldura.gameObject);
            _moldura = null;
            if (_ejetadoVoando != null) UnityEngine.Object.Destroy(_ejetadoVoando.gameObject);
            _ejetadoVoando = null;
            _textoDaEjecao = null;
            _atores.Clear();
            _votosNaTela.Clear();
            Apagar(ref _placaDaReuniao);
            Apagar(ref _barraDaLembranca);
            _barraFeitaDaCena = null;
        }

        private void FecharLembranca(bool voltar)
        {
            if (!NaLembranca) return;
            string perdido = _lem?.Perdido;
            _cena = Cena.Nada;
            DesmontarPalco();
            _lem = null;
            _mapaVisto = -1;
            // With `voltar`, the camera snaps close (size 1) to where the lost person is now and
            // travels out to size 3.4 under a full flash.
            if (!voltar || !NaveAberta || perdido == null) return;
            _clarao = _viagem = 1f;
            Vector2 p = LugarDoPerdido(perdido, HoraDoEspaco());
            _cam.transform.position = new Vector3(p.x, p.y, _cam.transform.position.z);
            _cam.orthographicSize = 1f;
            _perdidoVisto = perdido;
            _cartaoFeito = null;
            Viajar(new Vector3(p.x, p.y, 0f), 3.4f, 0.9f, null, 0);
        }

        private Vector3 NoPalco(Vector2 p)
        {
            // Recorded coordinates are shifted so the map area's centre lands on `Teatro`. For
            // example, a centre of (10, -5) and a point of (12, -4) give `Teatro` + (2, 1, 0).
            var area = MapasDaFila[_mapaDaCena].lugar;
            Vector2 meio = area.center;
            return Teatro + new Vector3(p.x - meio.x, p.y - meio.y, 0f);
        }

        // A posição de quem, no momento pedido, entre o que o pacote guardou. Os quadros cobrem o tempo de ponta a ponta; se
        // cair entre dois, ela avança em linha, e se um ficou de fora (o -32768), fica no outro. Falso quando ela não tinha
        // aparecido naquela altura.
        private bool Posicao(int quem, float ms, out Vector2 pos)
        {
            int n = _lem.Gente.Count;
            // The frame position is clamped to the recording. For example, 450 ms at 200 ms steps
            // gives f = 2.25, which reads frames 2 and 3 at 25% between them.
            float f = Mathf.Clamp(ms / _lem.PassoMs, 0f, _lem.Quadros - 1);
            int i = (int)f, j = Math.Min(_lem.Quadros - 1, i + 1);
            // The data is laid out frame by frame, then player by player, then x and y, and is
            // stored in hundredths of a unit.
            short ax = _lem.Pos[(i * n + quem) * 2], ay = _lem.Pos[(i * n + quem) * 2 + 1];
            short bx = _lem.Pos[(j * n + quem) * 2], by = _lem.Pos[(j * n + quem) * 2 + 1];
            pos = default;
            // A missing end copies the start, and a missing start copies the end. Only when both
            // are missing does the method report false.
            if (bx == -32768) { bx = ax; by = ay; }
            if (ax == -32768) { ax = bx; ay = by; }
            if (ax == -32768) return false;
            Vector2 a = new Vector2(ax / 100f, ay / 100f);
            Vector2 b = new Vector2(bx / 100f, by / 100f);
            // A gap of more than 3 units between frames snaps to the later point instead of
            // sliding across the map.
            pos = (b - a).sqrMagnitude > 9f ? b : Vector2.Lerp(a, b, f - i);
            return true;
        }

        /// <summary>
        /// When a position is unknown, the stage centre is used.
        /// </summary>
        private Vector3 OndeNoPalco(int quem, float ms)
            => Posicao(quem, ms, out Vector2 p) ? NoPalco(p) : Teatro;

        private void PassoDaLembranca(float dt)
        {
            if (!NaLembranca) return;
            // A missing package or stage ends the scene. `Pedindo` is the exception, because it
            // has no package yet while waiting.
            if (_lem == null || _palco == null) { if (_cena != Cena.Pedindo) FecharLembranca(false); return; }
            _mapaDoTeatro?.Passo(true, true);
            // `_cenaT` counts milliseconds during `Passos` and seconds otherwise. The speed factor
            // does not apply while entering, loading or ejecting, and pausing only freezes
            // `Passos`.
            if (!_cenaParada || _cena != Cena.Passos)
                _cenaT += dt * (_cena == Cena.Passos ? 1000f : 1f)
                    * ((_cena == Cena.Entrando || _cena == Cena.Carregando || _cena == Cena.Ejecao) ? 1f : _cenaVel);
            switch (_cena)
            {
                case Cena.Entrando:
                    // The veil fades in between 0.75 s and 1.15 s, and the scene switches to
                    // loading at 1.2 s.
                    _veuDaLembranca = Mathf.Clamp01((_cenaT - 0.75f) / 0.4f);
                    if (_cenaT >= 1.2f)
                    {
                        _cena = Cena.Carregando;
                        _cenaT = 0f;
                        _viagem = 1f;
                        // The first frame is staged at 0 ms and the camera is placed on the
                        // ejected actor, so loading shows the opening pose.
                        Encenar(0f, dt);
                        Vector3 ej = OndeNoPalco(_lem.Ejetado, 0f);
                        _cam.transform.position = new Vector3(ej.x, ej.y + 0.3f, _cam.transform.position.z);
                        _cam.orthographicSize = 3f;
                    }
                    break;
                case Cena.Carregando:
                    _veuDaLembranca = 1f;
                    // Loading ends when the map is ready, when there is no map, or after 6 s.
                    if (_mapaDoTeatro == null || _mapaDoTeatro.Pronto || _cenaT > 6f)
                    {
                        _cena = Cena.Passos;
                        _cenaT = 0f;
                        SomDaNave.Tocar("viagem", 0.6f);
                    }
                    break;
                case Cena.Passos:
                {
                    _veuDaLembranca = Mathf.MoveTowards(_veuDaLembranca, 0f, dt * 1.4f);
                    // Playback is held at the last frame while the switch to the meeting happens
                    // once the duration is reached.
                    float ms = Mathf.Min(_cenaT, _lem.DuracaoMs);
                    Encenar(ms, dt);
                    Seguir(OndeNoPalco(_lem.Ejetado, ms), dt);
                    if (_cenaT >= _lem.DuracaoMs) IrParaAReuniao();
                    break;
                }
                case Cena.Reportado:
                    PassoDoReportado();
                    break;
                case Cena.Reuniao:
                    PassoDaReuniao();
                    break;
                case Cena.Ejecao:
                    PassoDaEjecao(dt);
                    break;
            }
            // A stage step may have closed the scene, in which case the overlays are left alone.
            if (_cena == Cena.Nada) return;
            if (_veu != null)
            {
                // The veil shows whichever is stronger, the memory veil or the squared travel
                // flash.
                float v = Mathf.Max(_veuDaLembranca, _clarao * _clarao);
                _veu.color = new Color(0.9f, 0.96f, 1f, v);
                _veu.enabled = v > 0.01f;
            }
            if (_flashDaMorte != null)
            {
                Color fc = _flashDaMorte.color;
                // A full death flash fades out in about 0.625 s.
                fc.a = Mathf.MoveTowards(fc.a, 0f, dt * 1.6f);
                _flashDaMorte.color = fc;
            }
            BarraDaLembranca();
        }

        // A câmera segue a cena, como se estivesse lá.
        private void Seguir(Vector3 alvo, float dt)
        {
            Vector3 da = _cam.transform.position, para = alvo + new Vector3(0f, 0.3f, 0f);
            // Targets more than 6 units away are reached in one cut. Closer ones are eased toward
            // at a rate of dt × 6 per frame, 0.3 units above the actor.
            bool salto = ((Vector2)(para - da)).magnitude > 6f;
            _cam.transform.position = salto ? new Vector3(para.x, para.y, da.z)
                : new Vector3(Mathf.Lerp(da.x, para.x, dt * 6f), Mathf.Lerp(da.y, para.y, dt * 6f), da.z);
            _cam.orthographicSize = 3f;
            // The vision overlay follows the camera back to the actor's height, so it stays
            // centred on the followed figure.
            if (_visao != null) _visao.transform.position = new Vector3(_cam.transform.position.x,
                _cam.transform.position.y - 0.3f, -20f);
        }

    }
}
