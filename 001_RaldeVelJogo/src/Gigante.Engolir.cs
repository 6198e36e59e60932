/*
 * Handles the late stages of a swallow. A player caught in the basement is dragged across the
 * floor to a vent hole and carried up to the creature. A copy of their body then sits at the
 * mouth, and the swallow finally leaves a half-body skin, with cut outfit pieces, under the
 * creature's root object. Each catch is a Viagem that holds the player, colours, path (Cam),
 * progress and three arm drawers; the arm methods fill its point lists and hand them to
 * DesenharLinha to draw. Acabar tears the catch down and either frees the player or calls Engolir,
 * which shares _ids, _marcados and _peles with EngolidoRemoto, NovaPele and PelesInfo.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using InnerNet;
using UnityEngine;
using RaldeVel.Nucleo;
using RaldeVel.Nucleo.Rede;

namespace RaldeVel.Jogo
{
    internal static partial class Gigante
    {
        // a cópia do corpo da pessoa que vai sendo engolida, já na altura da boca
        static void ComecarGole(Viagem v)
        {
            // The whole copy-building step is wrapped so that any failure still reaches the line
            // that hides the real player.
            try
            {
                SpriteRenderer modelo = null;
                try
                {
                    // The player's own body sprite is preferred; Modelo() (the first live player
                    // with a sprite) is only the fallback.
                    var body = v.Pc.cosmetics != null ? v.Pc.cosmetics.currentBodySprite : null;
                    modelo = body?.BodySprite;
                }
                catch { }
                if (modelo == null) modelo = Modelo();
                if (modelo != null && modelo.sprite != null && _raiz != null)
                {
                    // No copy is made without a sprite or without _raiz, and v.Copia then stays
                    // null, which Acabar tolerates.
                    var go = new GameObject("RaldeVel_engolindo" + v.Id);
                    go.transform.SetParent(_raiz.transform, false);
                    var sr = go.AddComponent<SpriteRenderer>();
                    sr.sprite = modelo.sprite;
                    sr.sharedMaterial = modelo.sharedMaterial;
                    sr.flipX = modelo.flipX;
                    try
                    {
                        var info = GameData.Instance.GetPlayerById(v.Id);
                        // The tint follows the player's default outfit colour, falling back to
                        // colour id 0 when the player record is missing.
                        PlayerMaterial.SetColors(info != null ? info.DefaultOutfit.ColorId : 0, sr);
                    }
                    catch { }
                    // The copy starts at the world centre of the original body's bounds, at its
                    // absolute vertical world scale, but at depth ZDentroDaBoca, so it appears
                    // over the body at the same size.
                    var b = modelo.bounds;
                    v.CopiaDe = new V2(b.center.x, b.center.y);
                    v.CopiaEsc = Math.Abs(modelo.transform.lossyScale.y);
                    go.transform.position = new Vector3(v.CopiaDe.X, v.CopiaDe.Y, ZDentroDaBoca);
                    go.transform.localScale = new Vector3(v.CopiaEsc, v.CopiaEsc, 1f);
                    v.Copia = sr;
                }
            }
            catch { }
            // The real player is hidden even when no copy could be built.
            try { v.Pc.Visible = false; } catch { }
        }

        // ---------- a subida ----------
        static bool ComecarViagemNoPorao(PlayerControl pc, Color32 cor, Color32 sombra)
        {
            // The exit vent is the one nearest the creature's position _pos; without a vent or a
            // hole for it the catch is refused and nothing is added.
            int vaiSair = DutoMaisPerto(_pos, -1);
            var buraco = vaiSair >= 0 ? Porao.FuroDoDuto(vaiSair) : null;
            if (buraco == null) return false;              // não dá pra chegar ao duto
            var chaoPes = PosDe(pc, new V2(pc.transform.position.x, pc.transform.position.y));
            // The journey starts at Etapa 2 with VentA -1 and a made-up entry hole (Id -1) at the
            // player's feet, and Cam already has two points so later reads never see an empty
            // path.
            var v = new Viagem {
                Pc = pc, Id = pc.PlayerId, Cor = cor, Sombra = sombra, Pos = chaoPes,
                VentA = -1, VentB = vaiSair, PorDuto = true, Etapa = 2,
                FA = new Porao.Furo { Id = -1, Chao = chaoPes, Parede = chaoPes, Navio = chaoPes, Nome = "" },
                FB = buraco,
                Cam = new List<V2> { chaoPes, buraco.Chao },   // por via das dúvidas: nunca fica sem caminho
                Puxador = new DesenhoDoBraco("RaldeVel_gigante_puxa" + pc.PlayerId, Desempenho.Qualidade, 96),
                PuxadorA = new DesenhoDoBraco("RaldeVel_gigante_puxaA" + pc.PlayerId, Qualidade.Baixa, 48),
                PuxadorP = new DesenhoDoBraco("RaldeVel_gigante_puxaP" + pc.PlayerId, Qualidade.Baixa, 48),
            };
            // aqui no chão do porão a pessoa é puxada, então precisa do moveable=false antes
            try { if (pc.AmOwner) pc.moveable = false; } catch { }
            // Once added to _viagens the journey is driven elsewhere until Acabar ends it.
            _viagens.Add(v);
            Ultimo = "o gigante pegou " + pc.PlayerId + " NO PORÃO (puxa pelo chão até o buraco " + vaiSair + ", sobe e vai pra boca)";
            return true;
        }

        /// <summary>
        /// Moves the player out at the vent and plans the rest of the trip from there to the
        /// creature.
        /// </summary>
        static void SairNoDutoDele(Viagem v)
        {
            // tira o braço da pessoa do porão
            try { var braco = Bracos.DoJogador(v.Id); if (braco != null && Porao.Contem(braco)) Porao.Tirar(braco); } catch { }
            // VentB is used when set; otherwise the vent nearest _pos is taken again.
            var deA = PosDoDuto(v.VentB >= 0 ? v.VentB : DutoMaisPerto(_pos, -1));
            // If no route is found the path falls back to a straight two-point line, so Cam is
            // never null.
            v.Cam = Navegacao.Caminho(deA, DestinoNoGigante(), out _, 7000, 6, true) ?? new List<V2> { deA, DestinoNoGigante() };
            // Prog and T restart at zero because they now measure along the new path.
            v.Prog = 0f; v.T = 0f;
            v.Pos = deA; SnapPes(v.Pc, deA);
        }

        static void BracoAteODutoDele(Viagem v)
        {
            // Draws the helper arm from the creature's nearest shoulder down to the vent; with no
            // route the arm is hidden instead.
            var aoDuto = PosDoDuto(v.VentB >= 0 ? v.VentB : DutoMaisPerto(_pos, -1));
            var cam = Navegacao.Caminho(OmbroMaisPerto(aoDuto), aoDuto, out var comp, 7000, 6, true);
            if (cam == null) { v.PuxadorA.Esconder(); return; }
            // Trecho fills LinhaA from the found path using the length it returned.
            Navegacao.Trecho(cam, comp, v.LinhaA);
            DesenharLinha(v.PuxadorA, v.LinhaA, v, .3f);
        }

        static void BracoNoPorao(Viagem v, V2 de, V2 para, bool subir)
        {
            v.LinhaP.Clear();
            // A point within 0.1 of the origin (Len2 under .01) counts as unset and hides the
            // basement arm.
            if (de.Len2 < .01f || para.Len2 < .01f) { v.PuxadorP.Esconder(); return; }
            // pelo teto da sala do porão
            float alto = Porao.Sala.yMax - .5f;
            // When lifting, the arm goes up, across to the target's x and straight down; otherwise
            // it goes up and then cuts diagonally to the target.
            var curva = subir
                ? new[] { de, new V2(de.X, alto), new V2(para.X, alto), para }
                : new[] { de, new V2(de.X, alto), para };
            v.LinhaP.Add(curva[0]);
            for (int i = 1; i < curva.Length; i++)
            {
                var a = curva[i - 1]; var b = curva[i];
                // Each leg is cut into pieces of about 0.4 units, at least one; a 2-unit leg gives
                // n = 5, and k starts at 1 so shared corners are not repeated.
                int n = Math.Max(1, (int)(V2.Dist(a, b) / .4f));
                for (int k = 1; k <= n; k++) v.LinhaP.Add(V2.Lerp(a, b, k / (float)n));
            }
            // The hand is drawn 0.3 closed while lifting and fully closed otherwise.
            DesenharLinha(v.PuxadorP, v.LinhaP, v, subir ? .3f : 1f);
        }
        static void EsconderAP(Viagem v) { v.PuxadorA.Esconder(); v.PuxadorP.Esconder(); }

        // o ponto do contorno do gigante virado pra p
        static V2 OmbroMaisPerto(V2 p)
        {
            // The point lies on an ellipse around the centre: the horizontal offset is scaled by
            // Esc and the vertical by 0.8*Esc, so with Esc 2 a
            // target straight above gives centre + (0, 1.6).
            var pivot = Centro();
            var d = (p - pivot).Norm(new V2(1, 0));
            return pivot + new V2(d.X * 1f * Esc, d.Y * 0.8f * Esc);
        }

        static void BracoPeloResto(Viagem v, V2 baseDoBraco)
        {
            // Builds the main arm from its base back along Cam toward the player.
            v.Linha.Clear();
            var cam = v.Cam;
            float fim = Navegacao.Comprimento(cam);
            v.Linha.Add(baseDoBraco);
            // percorre o caminho do fim de volta até a pessoa
            for (float q = fim; q > v.Prog + .25f; q -= .25f) v.Linha.Add(Navegacao.PontoEm(cam, q));
            // The hand ends 0.35 above the player's position.
            v.Linha.Add(v.Pos + new V2(0, .35f));          // a mão na cabeça da pessoa
            DesenharPuxador(v);
        }

        static void BracoReto(Viagem v, V2 de, V2 para)
        {
            v.Linha.Clear();
            // Nine points from de to para, pushed sideways by 0.12·sin(πt), so the bulge is 0.12
            // at the middle and zero at both ends.
            for (int i = 0; i <= 8; i++)
            {
                float t = i / 8f;
                v.Linha.Add(V2.Lerp(de, para, t) + new V2(.12f * (float)Math.Sin(t * 3.1415926535f), 0));
            }
            DesenharPuxador(v);
        }

        static void DesenharPuxador(Viagem v) => DesenharLinha(v.Puxador, v.Linha, v, 1f);
        static void DesenharLinha(DesenhoDoBraco des, List<V2> linha, Viagem v, float fecha)
        {
            // A line needs at least two points to be drawn; shorter ones just hide the drawer.
            if (linha.Count < 2) { des.Esconder(); return; }
            // The hand faces from the third-to-last point (or the first, on short lines) toward
            // the last one.
            var dirM = (linha[linha.Count - 1] - linha[Math.Max(0, linha.Count - 3)]).Norm(new V2(1, 0));
            // The two control points sit at one third and two thirds of the point list, with the
            // first point as shoulder and the last as hand.
            var pose = new PoseDesenho {
                Ombro = linha[0], C1 = linha[linha.Count / 3], C2 = linha[2 * linha.Count / 3], Mao = linha[linha.Count - 1],
                DirMao = dirM, Linha = linha,
                Escala = Escala0, Lado = 1, Fechamento = fecha, Virada = 1f, Tensao = 0.8f,
                SombraDir = new V2(.5f, -.86f).Norm(new V2(0, -1)),
            };
            // profundidade pelo ponto mais baixo da linha
            float baixo = linha[0].Y;
            foreach (var p in linha) baixo = Math.Min(baixo, p.Y);
            // Depth comes from the lowest point: y/1000 - 0.0009, so an arm reaching lower gets a
            // smaller z.
            des.Desenhar(Ajustes.Perfil, pose, baixo / 1000f - 0.0009f, v.Cor, v.Sombra, 1f, 0, 0);
        }

        // ---------- pegar e dissolver ----------
        static void Acabar(Viagem v, bool entrou)
        {
            // Teardown always runs first: the arm is released, all three drawers are destroyed and
            // the mouth copy removed, whatever the outcome.
            LiberarBracoDe(v.Id);
            try { v.Puxador.Destruir(); v.PuxadorA.Destruir(); v.PuxadorP.Destruir(); } catch { }
            try { if (v.Copia != null) UnityEngine.Object.Destroy(v.Copia.gameObject); } catch { }
            v.Copia = null;
            // A player who did not get in only has movement given back, and only on the owning
            // client.
            if (!entrou) { try { if (v.Pc != null && v.Pc.AmOwner) v.Pc.moveable = true; } catch { } return; }
            Engolir(v.Id, v.Pc);
        }

        static void Engolir(byte id, PlayerControl pc)
        {
            // _ids stops a player from being swallowed twice, so a repeat call adds no second skin
            // or sound.
            if (_ids.Contains(id)) return;
            _ids.Add(id);
            _marcados.Remove(id);
            // The skin is built and timed under "g.pele" before MaisForte runs.
            var sw = Perf.Ini(); NovaPele(id); Perf.Fim("g.pele", sw); MaisForte(id);
            Sons.Tocar(Som.Gosma, new Vector2(_pos.X, _pos.Y), 1f, .6f);
            Sons.Tocar(Som.Plop, new Vector2(_pos.X, _pos.Y), .9f, .5f);
            // With no player object the skin and sounds remain but nothing happens to a player.
            if (pc == null) return;
            if (Online)
            {
                // Online, the player is only killed and the event sent when Mexe(pc) is true;
                // otherwise nothing further happens on this client.
                if (Mexe(pc)) { MorrerPeloGigante(pc); Avisar(Rede.Engolido, id, V2.Zero, 0, true); }
                return;
            }
            // Offline, the player stays alive but hidden and frozen, and is listed once in
            // _vivosDentro.
            try { pc.Visible = false; if (pc.AmOwner) pc.moveable = false; } catch { }
            if (!_vivosDentro.Contains(pc)) _vivosDentro.Add(pc);
            Ultimo = pc.PlayerId + " está dentro do gigante";
        }

        static void EngolidoRemoto(byte id)
        {
            // Same duplicate guard as Engolir; this path plays Bocejo and Geleia and adds the
            // skin, but plays no sound and never touches a player object.
            if (_ids.Contains(id)) return;
            Bocejo(.4f);
            Geleia(.18f);
            _ids.Add(id);
            _marcados.Remove(id);
            var sw = Perf.Ini(); NovaPele(id); Perf.Fim("g.pele", sw); MaisForte(id);
        }

        static void Encostar()
        {
            var c = Centro();
            // The catch radius is Raio() scaled by 0.8, tested against a point 0.3 above
            // each player's true position.
            float r = Raio() * 0.8f;
            try
            {
                // An exception on any player ends the loop for the rest of this call.
                foreach (var pc in PlayerControl.AllPlayerControls)
                {
                    if (!AlvoValido(pc)) continue;
                    if (!Mexe(pc)) continue;
                    var pr = pc.Data.Role;
                    // Impostors are skipped, so they are never caught by touching.
                    if (pr != null && pr.IsImpostor) continue;      // o impostor não é pego
                    var vpos = pc.GetTruePosition();
                    if (V2.Dist(new V2(vpos.x, vpos.y + .3f), c) > r) continue;
                    // Every player inside the radius counts toward Encostados and is passed to
                    // Pego.
                    Encostados++;
                    Pego(pc.PlayerId, Online, default, default);
                }
            }
            catch { }
        }

        // o corpo do primeiro jogador vivo que tenha sprite
        static SpriteRenderer Modelo()
        {
            try
            {
                // Dead players and players without a body sprite are skipped; null means no live
                // player has one.
                foreach (var pc in PlayerControl.AllPlayerControls)
                {
                    if (pc == null || pc.Data == null || pc.Data.IsDead) continue;
                    var body = pc.cosmetics != null ? pc.cosmetics.currentBodySprite : null;
                    var sr = body?.BodySprite;
                    if (sr != null && sr.sprite != null) return sr;
                }
            }
            catch { }
            return null;
        }

        // o corpo DA MESMA PESSOA
        static SpriteRenderer ModeloDe(byte id)
        {
            try
            {
                // Unlike Modelo, this does not check whether the player is dead.
                var info = GameData.Instance.GetPlayerById(id);
                var pc = info != null ? info.Object : null;
                var body = pc != null && pc.cosmetics != null ? pc.cosmetics.currentBodySprite : null;
                var sr = body?.BodySprite;
                if (sr != null && sr.sprite != null) return sr;
            }
            catch { }
            return null;
        }
        static void NovaPele(byte id)
        {
            // Without _raiz no skin is made, although Engolir has already recorded the id.
            if (_raiz == null) return;
            // o corpo dela, com o da primeira de reserva
            var modelo = ModeloDe(id) ?? Modelo();

            var go = new GameObject("RaldeVel_pele" + id);
            go.transform.SetParent(_raiz.transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            if (modelo != null) { sr.sprite = modelo.sprite; sr.sharedMaterial = modelo.sharedMaterial; }
            try
            {
                var info = GameData.Instance.GetPlayerById(id);
                PlayerMaterial.SetColors(info != null ? info.DefaultOutfit.ColorId : 0, sr);
            }
            catch { }
            // The slot is the skin's index: slots 2, 5, 8 … get the bottom half and the rest the
            // top half, and esc -1 flips the slime for bottom halves.
            int slot = _peles.Count;
            bool cima = slot % 3 != 2;          // a cada terceira pele, a metade de baixo; fora isso a de cima
            float esc = cima ? 1f : -1f;
            // These defaults are kept when the sprite is missing; sizes taken from the sprite are
            // clamped to at least 0.1.
            float alto = 1f;
            float largura = .8f;             // largura do sprite
            var bc = V2.Zero;                 // o centro do sprite inteiro no corpo
            var cortada = false;
            try
            {
                if (sr.sprite != null)
                {
                    var b = sr.sprite.bounds; alto = Math.Max(.1f, b.size.y); largura = Math.Max(.1f, b.size.x); bc = new V2(b.center.x, b.center.y);
                    // Outfit pieces are copied only when the body can be halved, and they are cut
                    // from the full model sprite, not from the half.
                    var metade = Metade(sr.sprite, cima);
                    if (metade != null)
                    {
                        try { CopiarRoupa(go, id, modelo, cima); } catch { }
                        sr.sprite = metade;
                        cortada = true;
                        // The half sprite's pivot is on the cut edge, so the centre offset goes
                        // back to zero.
                        bc = V2.Zero;
                    }
                }
            }
            catch { }

            // um buraco escuro que aparece quando a pele é cortada
            SpriteRenderer furo = null;
            if (cortada)
            {
                // The dark hole starts at zero scale, which keeps it invisible until something
                // scales it up.
                furo = PoraoArte.Peca(_raiz.transform, "furo", PoraoArte.Brilho(), Vector3.zero, 1f, 0f);
                furo.color = new Color(.07f, .01f, .08f, .95f);
                furo.transform.localScale = Vector3.zero;       // aparece junto com a pele
            }

            // gosma cobrindo o corte
            var gosma = PoraoArte.Peca(go.transform, "gosma", PoraoArte.Gola(), Vector3.zero, 1f, 0f);
            // The slime sits slightly in front of the skin, at the sprite centre, 1.3 times the
            // sprite width and 0.34 times its height, with its height flipped for bottom halves.
            gosma.transform.localPosition = new Vector3(bc.X, bc.Y, -.0003f);
            gosma.transform.localScale = new Vector3(largura * 1.3f / 1.125f, esc * alto * .34f / .6875f, 1f);

            // Tilt cycles through -25 to 24: slot 0 gives -25, slot 1 gives -22, slot 2 gives -19.
            float tilt = (slot * 53) % 50 - 25;   // cada pele abre um pouquinho para um lado

            // Ang spreads skins by a golden-ratio step over -35° to 215° (slot 0 ≈ 2.5°, slot 1 ≈
            // 157°) and is stored in radians.
            _peles.Add(new Pele { Id = id, Go = go, Sr = sr, Gosma = gosma, Cortada = cortada, Furo = furo, Ang = (-35f + 250f * ((slot * .618034f + .15f) % 1f)) * 3.1415926f / 180f, Tilt = tilt, CabecaFora = cima, Alto = alto, Bc = bc, Nasce = 0f });
            Ultimo = "pele de " + id + " cravada (desenho " + alto.ToString("0.00") + " de altura, fica com " + (.5f * Esc).ToString("0.00") + (cortada ? ", metade de fora)" : ", inteira atrás do corpo)");
        }

        // copia os itens do visual da pessoa (roupa, chapéu, viseira) pra pele, cortados na mesma reta que a metade do corpo
        static void CopiarRoupa(GameObject pele, byte id, SpriteRenderer corpo, bool cima)
        {
            var info = GameData.Instance.GetPlayerById(id);
            var pc = info != null ? info.Object : null;
            if (pc == null || pc.cosmetics == null || corpo == null || corpo.sprite == null) return;
            var ss = corpo.sprite;
            float ppu = ss.pixelsPerUnit;
            // With a 100-pixel-tall body, pivot y 20 and 100 pixels per unit, the cut line lies
            // 0.3 units above the pivot.
            float eixoY = (ss.rect.height * .5f - ss.pivot.y) / ppu;   // a reta do corte, relativa ao pivô do corpo
            float eixoX = (ss.rect.width * .5f - ss.pivot.x) / ppu;   // o centro horizontal, relativo ao pivô do corpo
            var t = corpo.transform;
            int ordem = 0;
            var itens = new List<SpriteRenderer>();
            try { var sk = pc.cosmetics.skin; if (sk != null && sk.layer != null) itens.Add(sk.layer); } catch { }
            try { var h = pc.cosmetics.hat; if (h != null) { if (h.BackLayer != null) itens.Add(h.BackLayer); if (h.FrontLayer != null) itens.Add(h.FrontLayer); } } catch { }
            try { var vz = pc.cosmetics.visor; if (vz != null && vz.Image != null) itens.Add(vz.Image); } catch { }
            // Only when no skin, hat or visor layer is found are all enabled child renderers used
            // instead.
            if (itens.Count == 0)
                foreach (var r in pc.cosmetics.GetComponentsInChildren<SpriteRenderer>(false))
                    if (r != null && r.enabled) itens.Add(r);
            foreach (var r in itens)
            {
                // The body itself, empty items and nearly transparent items (alpha below 0.05) are
                // skipped.
                if (r == null || r == corpo || r.sprite == null || r.color.a < .05f) continue;
                string nome = (r.gameObject.name ?? "").ToLowerInvariant();
                if (nome.Contains("glow") || nome.Contains("pet")) continue;   // aura e animal ficam de fora
                var s = r.sprite;
                if (s.packed && (s.packingMode == SpritePackingMode.Tight || s.packingRotation != SpritePackingRotation.None)) continue;  // atlas apertado ou girado não corta reto certo
                var p = t.InverseTransformPoint(r.transform.position);   // posição do item no espaço do corpo
                // ez is the item's vertical scale relative to the body; items with a scale near
                // zero are skipped.
                float ez = Math.Abs(t.lossyScale.y) > 1e-5f ? r.transform.lossyScale.y / t.lossyScale.y : 1f;   // escala do item em relação ao corpo
                if (Math.Abs(ez) < 1e-4f) continue;
                var rt = s.textureRect;
                float ppu2 = s.pixelsPerUnit;
                float altoTex = rt.height;
                // onde cortar a fatia na imagem do item
                float corteY = (eixoY - p.y) / ez * ppu2 + s.pivot.y;
                float z0, z1;                         // o corte da fatia na imagem do item
                // Top halves keep rows from the cut to the top and bottom halves from 0 to the
                // cut, both clamped; slices under one pixel are dropped.
                if (cima) { z0 = Mathf.Clamp(corteY, 0f, altoTex); z1 = altoTex; }
                else { z0 = 0f; z1 = Mathf.Clamp(corteY, 0f, altoTex); }
                if (z1 - z0 < 1f) continue;
                var fatia = new Rect(rt.x, rt.y + z0, rt.width, z1 - z0);
                // The pivot is given in slice coordinates of the same pixel, so the piece keeps
                // its place relative to the item.
                var piv = new Vector2(s.pivot.x / rt.width, (s.pivot.y - z0) / (z1 - z0));
                var ss2 = Sprite.Create(s.texture, fatia, piv, ppu2, 0, SpriteMeshType.FullRect);
                ss2.hideFlags = HideFlags.HideAndDontSave;
                var go = new GameObject("roupa_" + nome);
                go.transform.SetParent(pele.transform, false);
                bool atras = nome.Contains("back");
                // Positions are shifted by the cut centre to match the half body's pivot; back
                // layers sit just behind, and each later front item sits a little further forward.
                go.transform.localPosition = new Vector3(p.x - eixoX, p.y - eixoY, atras ? 2e-5f : -2e-5f * ++ordem);
                go.transform.localScale = new Vector3(ez, ez, 1f);
                var rz = go.AddComponent<SpriteRenderer>();
                rz.sprite = ss2;
                // The material is copied from the item; if that throws, the shared material is
                // used.
                try { rz.sharedMaterial = new Material(r.material); }   // cópia do mesmo material do item
                catch { rz.sharedMaterial = r.sharedMaterial; }
                rz.color = r.color;
                rz.flipX = r.flipX;
            }
        }

        // a fatia de cima ou de baixo do mesmo sprite
        static Sprite Metade(Sprite s, bool cima)
        {
            // The cache key combines name, half and instance id; an entry whose sprite was
            // destroyed reads as null and is built again.
            string chv = s.name + (cima ? "^" : "v") + s.GetInstanceID();
            if (_metades.TryGetValue(chv, out var cach) && cach != null) return cach;
            try
            {
                // Tightly packed or rotated atlas sprites are refused with MetadeErro set and
                // nothing cached, so every call tries again.
                if (s.packed && (s.packingMode == SpritePackingMode.Tight || s.packingRotation != SpritePackingRotation.None)) { MetadeErro = "atlas apertado/girado"; return null; }   // não corta reto certo
                var r = s.textureRect;
                float h = r.height * .5f;     // metade da altura da imagem
                var rect = cima ? new Rect(r.x, r.y + h, r.width, h) : new Rect(r.x, r.y, r.width, h);
                // Both halves are pivoted at the middle of the cut edge, the bottom of the top
                // half and the top of the bottom half.
                var piv = cima ? new Vector2(.5f, 0f) : new Vector2(.5f, 1f);   // no centro da borda do corte
                var ss = Sprite.Create(s.texture, rect, piv, s.pixelsPerUnit, 0, SpriteMeshType.FullRect);
                ss.hideFlags = HideFlags.HideAndDontSave;
                _metades[chv] = ss;
                return ss;
            }
            catch (Exception e) { MetadeErro = e.Message; return null; }
        }

        // o que temos sobre as peles agora: onde está cada uma, pra que lado ela abre e como saiu
        internal static string PelesInfo()
        {
            var sb = new System.Text.StringBuilder("peles=" + _peles.Count + ":");
            // Depths are reported as dz, relative to the body's z, or to 0 when there is no body.
            float fz = _corpo != null ? _corpo.transform.position.z : 0f;
            foreach (var pe in _peles)
            {
                // A skin whose object was destroyed is shown as [sumiu] and its details are
                // skipped.
                if (pe.Go == null) { sb.Append(" [sumiu]"); continue; }
                var tr = pe.Go.transform;
                // The angle is turned back into whole degrees; a missing renderer shows sprite
                // "null" and order -99.
                sb.Append(" [").Append(pe.Id).Append(pe.Go.activeSelf ? " on" : " off").Append(" ang=").Append((pe.Ang * 180f / 3.1415926f).ToString("0")).Append(" pos=").Append(tr.position.x.ToString("0.00")).Append(';').Append(tr.position.y.ToString("0.00")).Append(" dz=").Append((tr.position.z - fz).ToString("0.0000")).Append(" esc=").Append(tr.localScale.x.ToString("0.000")).Append(" alto=").Append(pe.Alto.ToString("0.00")).Append(" bc=").Append(pe.Bc.X.ToString("0.00")).Append(';').Append(pe.Bc.Y.ToString("0.00")).Append(" spr=").Append(pe.Sr != null && pe.Sr.sprite != null ? pe.Sr.sprite.name : "null").Append(" ord=").Append(pe.Sr != null ? pe.Sr.sortingOrder : -99).Append(pe.Cortada ? " metade" : " inteira").Append(']');
            }
            // The last halving error is appended only when one was recorded.
            if (MetadeErro.Length > 0) sb.Append(" | corte: ").Append(MetadeErro);
            if (_corpo != null) sb.Append(" | corpo ord=").Append(_corpo.sortingOrder).Append(" camada=").Append(Compat.NomeDaCamada(_corpo)).Append(" esc=").Append(_corpo.transform.localScale.x.ToString("0.00")).Append(';').Append(_corpo.transform.localScale.y.ToString("0.00")).Append(" pos=").Append(_corpo.transform.position.x.ToString("0.00")).Append(';').Append(_corpo.transform.position.y.ToString("0.00"));
            return sb.ToString();
        }
    }
}
