/*
 * Turns the messages held by EstadoDoEspiao into chat bubbles and adds a cloned "Analisar" button
 * to each bubble whose message is still censored. Each frame, LateUpdate runs Quadro under a
 * guard. Linhas keeps one bubble per message number. It reuses a bubble, finds one, or posts one
 * through the game's AddChat, and PorBotao adds, greys and places the buttons. A click goes
 * through Clicou to EstadoDoEspiao.Analisar, whose callback clears the pending number and sets a
 * timed notice. LinhaDoChat shows that notice, or the analysis count, in a clone of the chat
 * field's character counter. The dictionaries and sets are all keyed by message number and shared
 * by these methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace GarroTo.Servidor
{
    // Mostra no chat do jogo as mensagens que o Espião recebe, cada uma numa
    // bolha do próprio ChatController, com um botão de analisar.
    internal sealed partial class PainelDoEspiao : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it points at the most recently awakened panel.
        /// </summary>
        internal static PainelDoEspiao Instancia;

        /// <summary>
        /// Constructor taking the native pointer, which Il2CppInterop needs to wrap an instance of
        /// an injected type.
        /// </summary>
        public PainelDoEspiao(IntPtr ptr) : base(ptr) { }

        private void Awake()
        {
            Instancia = this;
        }

        internal const string Azul = "#7FD3FF";
        private const string VermelhoDoTitulo = "#FF4040";

        // A nave em que o painel foi desenhado.
        private IntPtr _nave;
        /// <summary>
        /// The chat controller the stored bubbles belong to; when Linhas sees a different one, it
        /// drops the bubble and button maps.
        /// </summary>
        private ChatController _chat;

        // Análise em andamento: o número da mensagem que está sendo analisada
        // (0 = nenhuma).
        private int _analisando;
        /// <summary>
        /// Unscaled time at which the pending analysis was started by Clicou.
        /// </summary>
        private float _analisandoDesde;

        // O que está no lugar da linha do contador enquanto o aviso dura.
        private string _aviso;
        /// <summary>
        /// Unscaled time until which _aviso replaces the counter text in TextoDoChat.
        /// </summary>
        private float _avisoAte;

        // A linha do Espião no campo do chat, ao lado do contador de caracteres.
        private TextMeshPro _linhaDoChat;

        /// <summary>
        /// Bubble currently showing each message, removed when AindaMinha says the pooled bubble
        /// was reused for something else.
        /// </summary>
        private readonly Dictionary<int, ChatBubble> _bolhas = new Dictionary<int, ChatBubble>();
        // O que cada bolha mostrava quando a colocamos.
        private readonly Dictionary<int, string> _textoNaBolha = new Dictionary<int, string>();
        // Mensagens que já ganharam uma bolha (uma posta por mensagem).
        private readonly HashSet<int> _postas = new HashSet<int>();
        // Um botão de analisar por bolha.
        private readonly Dictionary<int, Botao> _botoes = new Dictionary<int, Botao>();

        /// <summary>
        /// Distinct error signatures already logged.
        /// </summary>
        private readonly HashSet<string> _erros = new HashSet<string>();
        /// <summary>
        /// While unscaled time is below this, LateUpdate skips Quadro entirely.
        /// </summary>
        private float _pausaAte;

        private static ManualLogSource Log => Plugin.Registro;

        // O painel não pode morrer de dentro do jogo — cada falha vira um aviso no
        // log (cada tipo uma vez, até dez) e o painel pausa dois segundos.
        private void LateUpdate()
        {
            float agora = UnityEngine.Time.unscaledTime;
            if (agora < _pausaAte) return;
            try { Quadro(agora); }
            catch (Exception e)
            {
                _pausaAte = agora + 2f;
                // The signature leaves out the stack, so the same failure raised from different
                // places is logged once.
                string assinatura = e.GetType().Name + ": " + e.Message;
                // The count is checked first, so after ten signatures nothing more is added or
                // logged.
                if (_erros.Count < 10 && _erros.Add(assinatura))
                    Log.LogWarning("[espiao] " + assinatura + "\n" + e.StackTrace);
            }
        }

        // Na reunião, troca a etiqueta do Espião no cartão do próprio jogador pela
        // que está no nome dele agora.
        private static void CartaoDaReuniao()
        {
            var meeting = MeetingHud.Instance;
            var me = PlayerControl.LocalPlayer;
            if (meeting == null || me == null || me.Data == null || meeting.playerStates == null) return;
            // Without a tag in the player's own name there is nothing to put on the card.
            string euSou = EtiquetaDoEspiao(me.Data.PlayerName);
            if (euSou == null) return;
            foreach (var cartao in meeting.playerStates)
            {
                // Only the local player's card is touched; PlayerId is cast to byte to compare
                // with the player's id.
                if (cartao == null || (byte)cartao.PlayerId != me.PlayerId || cartao.NameText == null) continue;
                string noCartao = cartao.NameText.text;
                string etiquetaNoCartao = EtiquetaDoEspiao(noCartao);
                // Stops at the own card when it has no tag or already shows the current one.
                if (etiquetaNoCartao == null || etiquetaNoCartao == euSou) break;
                // Replace swaps every occurrence, e.g. "Ana (Espião: 1)" with current tag
                // "(Espião: 2)" becomes "Ana (Espião: 2)".
                cartao.NameText.text = noCartao.Replace(etiquetaNoCartao, euSou);
                Log.LogInfo("[espiao] cartao da reuniao: " + TextoPuro(etiquetaNoCartao) + " -> " + TextoPuro(euSou));
                break;
            }
        }

        /// <summary>
        /// Returns the first "(Espião: …)" span up to and including the next ')'; "Bia (Espião: 3)
        /// x" gives "(Espião: 3)", and a missing ')' gives null.
        /// </summary>
        internal static string EtiquetaDoEspiao(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            int i = s.IndexOf("(Espião: ", StringComparison.Ordinal);
            if (i < 0) return null;
            int j = s.IndexOf(')', i);
            return j < 0 ? null : s.Substring(i, j - i + 1);
        }

        private static bool EuVivo()
        {
            var me = PlayerControl.LocalPlayer;
            var d = me != null ? me.Data : null;
            // Alive means data present, not dead and not disconnected.
            return d != null && !d.IsDead && !d.Disconnected;
        }

        private static bool EuImpostor()
        {
            var me = PlayerControl.LocalPlayer;
            var d = me != null ? me.Data : null;
            // Any exception while reading the role counts as not impostor.
            try { return d != null && d.Role != null && d.Role.IsImpostor; }
            catch { return false; }
        }

        // ----- limpar -----

        private void Esquecer()
        {
            // Buttons are destroyed before the maps are cleared. Clearing _postas lets every
            // message be posted again.
            TirarBotoes();
            _bolhas.Clear();
            _textoNaBolha.Clear();
            _postas.Clear();
            _analisando = 0;
            _aviso = null;
            _chat = null;
        }

        // Esconder não limpa.
        private void Esconder()
        {
            // Only the buttons and the chat line go away; the bubble maps and _postas stay, so no
            // message is posted twice, and PorBotao rebuilds the buttons later.
            if (_botoes.Count > 0) TirarBotoes();
            if (_linhaDoChat != null && _linhaDoChat.gameObject.activeSelf) _linhaDoChat.gameObject.SetActive(false);
        }

        /// <summary>
        /// For Impostor 2 and Numero 7 this gives "[IMPOSTOR 2] #7", with the bracket in red.
        /// </summary>
        internal static string Titulo(EstadoDoEspiao.Mensagem m) =>
            "<color=" + VermelhoDoTitulo + ">[IMPOSTOR " + m.Impostor + "]</color> #" + m.Numero;

        private static string Analises(int n) => n == 1 ? "1 análise" : n + " análises";

        private static string TasksTexto(int n) => n == 1 ? "1 task" : n + " tasks";

        private string TextoDoChat(float agora)
        {
            string text = "<color=" + Azul + ">Espião</color>: ";
            if (_aviso != null && agora < _avisoAte) return text + _aviso;
            int analises = EstadoDoEspiao.Analises;
            int faltamTasks = EstadoDoEspiao.FaltamTasks;
            if (analises <= 0)
                return text + "sem análises · faça " + TasksTexto(Math.Max(1, faltamTasks)) + " para ganhar 1";
            // With 2 analyses and 3 tasks left: "2 análises · +1 em 3 tasks"; with 0 tasks left,
            // the suffix is dropped.
            return text + Analises(analises) + (faltamTasks > 0 ? " · +1 em " + TasksTexto(faltamTasks) : "");
        }

        private void Avisar(string texto, float segundos = 4f)
        {
            _aviso = texto;
            _avisoAte = UnityEngine.Time.unscaledTime + segundos;
        }

        private void Linhas(ChatController chat)
        {
            if (chat == null || chat.chatBubblePool == null) return;
            // _postas is not cleared here, so messages already posted are neither searched for nor
            // posted again in the new controller.
            if (_chat != chat) { TirarBotoes(); _bolhas.Clear(); _textoNaBolha.Clear(); _chat = chat; }

            foreach (var m in EstadoDoEspiao.Mensagens)
            {
                string titulo = Titulo(m);
                // Shows the revealed text once it exists, and the censored text until then.
                string texto = m.Texto ?? m.Censurada;

                // A bolha cadastrada é reaproveitada enquanto continuar viva e sendo
                // desta mensagem.
                ChatBubble b;
                _bolhas.TryGetValue(m.Numero, out b);
                // A bubble that was hidden or reused loses its button and entry; because its
                // number stays in _postas, it is not posted again.
                if (b != null && !AindaMinha(b, m.Numero, titulo))
                { TirarBotao(m.Numero); _bolhas.Remove(m.Numero); b = null; }
                // Uma posta por mensagem.
                if (b == null && _postas.Add(m.Numero))
                {
                    // An active bubble whose plain name already matches the title is adopted
                    // before a new one is posted.
                    b = AcharNoChat(chat, titulo) ?? Por(chat, titulo, texto);
                    // Records the text as the bubble shows it, which AindaMinha later compares
                    // against.
                    if (b != null) { _bolhas[m.Numero] = b; _textoNaBolha[m.Numero] = b.TextArea != null ? b.TextArea.text : texto; }
                }
                if (b == null) continue;
                // This is where a censored bubble switches to the revealed text after an analysis.
                if (b.TextArea != null && b.TextArea.text != texto)
                {
                    b.SetText(texto);
                    b.AlignChildren();
                    _textoNaBolha[m.Numero] = b.TextArea.text;
                }
                // O botão de analisar fica dentro da própria bolha, enquanto a
                // mensagem não foi revelada.
                if (m.Texto != null) TirarBotao(m.Numero); else PorBotao(chat, b, m.Numero);
            }
        }

        private bool AindaMinha(ChatBubble b, int numero, string titulo)
        {
            // Inactive or textless bubbles have gone back to the game's pool.
            if (b == null || !b.gameObject.activeSelf || b.TextArea == null) return false;
            string texto;
            // Text that differs from the recorded one means the pool reused the bubble for another
            // chat line.
            if (_textoNaBolha.TryGetValue(numero, out texto) && b.TextArea.text != texto) return false;
            // If the game rewrote the name, the title is put back; tags are ignored in the
            // comparison.
            if (b.NameText != null && TextoPuro(b.NameText.text) != TextoPuro(titulo))
                { b.NameText.text = titulo; b.AlignChildren(); }
            return true;
        }

        private static ChatBubble AcharNoChat(ChatController chat, string titulo)
        {
            var ativos = chat.chatBubblePool.activeChildren;
            if (ativos == null) return null;
            var minha = TextoPuro(titulo);
            // Scans from the newest active bubble back, comparing names without rich-text tags.
            for (int i = ativos.Count - 1; i >= 0; i--)
            {
                var b = ativos[i] != null ? ativos[i].TryCast<ChatBubble>() : null;
                if (b != null && b.NameText != null && TextoPuro(b.NameText.text) == minha) return b;
            }
            return null;
        }

        // Põe a mensagem no chat pelo AddChat do jogo e troca o nome pelo título.
        private static ChatBubble Por(ChatController chat, string titulo, string texto)
        {
            var self = PlayerControl.LocalPlayer;
            if (self == null) return null;
            // Posts the text as the local player, then takes the newest active bubble as the one
            // just added.
            chat.AddChat(self, texto, false);
            var ativos = chat.chatBubblePool.activeChildren;
            if (ativos == null || ativos.Count == 0) return null;
            var bubble = ativos[ativos.Count - 1] != null ? ativos[ativos.Count - 1].TryCast<ChatBubble>() : null;
            // The text check rejects the bubble if the newest child is not the line just posted.
            if (bubble == null || bubble.TextArea == null || bubble.TextArea.text != texto) return null;
            if (bubble.NameText != null) bubble.NameText.text = titulo;
            bubble.AlignChildren();
            return bubble;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private void PorBotao(ChatController chat, ChatBubble b, int numero)
        {
            Botao bt;
            // A button is rebuilt when it is missing, destroyed, or parented to a different
            // bubble.
            if (!_botoes.TryGetValue(numero, out bt) || bt.Go == null || bt.Go.transform.parent != b.transform)
            {
                TirarBotao(numero);
                bt = Criar(chat, b, numero);
                if (bt == null) return;
                _botoes[numero] = bt;
            }
            // Aceso só com análise disponível e nenhuma em andamento.
            int aceso;
            // Every button greys out while any analysis is pending.
            if (EstadoDoEspiao.Analises > 0 && _analisando == 0) aceso = 1; else aceso = 0;
            // Aceso starts at -1, so the first call always applies the state, and later calls
            // touch the button only on change.
            if (bt.Aceso != aceso)
            {
                bt.Aceso = aceso;
                try { bt.Cb.SetButtonEnabled(aceso == 1); } catch { }
                // Re-enables the PassiveButton after SetButtonEnabled, so clicks still reach
                // Clicou, which does its own checks.
                if (bt.Pb != null) bt.Pb.enabled = true;
            }
            // Runs every frame so the button follows the bubble as the chat scrolls.
            Posicionar(bt, b);
        }

        // O botão é um clone do botão do campo do chat, dentro da bolha.
        private Botao Criar(ChatController chat, ChatBubble b, int numero)
        {
            var campo = chat.freeChatField;
            var modelo = campo != null ? campo.GetComponentInChildren<ChatInputFieldButton>(true) : null;
            // Without a model nothing is created; PorBotao tries again on the next call.
            if (modelo == null) return null;
            var go = UnityEngine.Object.Instantiate(modelo.gameObject, b.transform);
            go.name = "BelreRenAnalisar" + numero;
            // The translators come off so they do not overwrite the "Analisar" label.
            foreach (var l in go.GetComponentsInChildren<TextTranslatorTMP>(true))
                UnityEngine.Object.Destroy(l);
            go.SetActive(true);
            var cb = go.GetComponent<ChatInputFieldButton>();
            var pb = go.GetComponent<PassiveButton>() ?? go.GetComponentInChildren<PassiveButton>(true);
            if (cb == null || pb == null) { UnityEngine.Object.Destroy(go); return null; }
            // A fresh event drops any handler copied from the chat field's button, leaving only
            // Clicou.
            pb.OnClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            pb.OnClick.AddListener((Action)(() => Clicou(numero)));
            // ClickMask limits clicks to the scroller's hitbox, so a button scrolled out of view
            // is not clickable.
            try { pb.ClickMask = chat.scroller != null ? chat.scroller.Hitbox : null; } catch { }
            if (cb.text != null) { cb.text.text = "Analisar"; try { cb.UpdateSize(); } catch { } }
            Mascarar(go, b);
            return new Botao { Go = go, Cb = cb, Pb = pb, Area = cb.collider };
        }

        // O botão usa o material, a máscara e a camada da bolha, logo acima dela.
        private static void Mascarar(GameObject go, ChatBubble b)
        {
            var fundo = b.Background;
            if (fundo != null)
                foreach (var c in go.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    // Sprite renderers with no sprite, and the input glyph, are hidden; the rest
                    // take the bubble background's material.
                    if (c.sprite != null && c.name != "InputDisplayGlyph") c.sharedMaterial = fundo.sharedMaterial;
                    else c.enabled = false;
                    c.maskInteraction = fundo.maskInteraction;
                    c.sortingLayerID = fundo.sortingLayerID;
                    // One order above the background, so the button draws on top of the bubble.
                    c.sortingOrder = fundo.sortingOrder + 1;
                }
            var txt = b.TextArea;
            if (txt != null)
                foreach (var t in go.GetComponentsInChildren<TextMeshPro>(true))
                {
                    if (t.font != txt.font) t.font = txt.font;
                    t.fontSharedMaterial = txt.fontSharedMaterial;
                    var r = t.GetComponent<Renderer>(); var br = txt.GetComponent<Renderer>();
                    // The label also goes one order above the bubble's text renderer.
                    if (r != null && br != null) { r.sortingLayerID = br.sortingLayerID; r.sortingOrder = br.sortingOrder + 1; }
                }
        }

        // Na primeira vez a escala do botão é ajustada à altura da bolha; depois o
        // botão é posto junto à borda esquerda do fundo, centrado na vertical.
        private static void Posicionar(Botao bt, ChatBubble b)
        {
            var fundo = b.Background;
            // Nothing happens while the bubble is hidden or its background has no height; Escala
            // stays -1, so scaling is retried later.
            if (fundo == null || bt.Area == null || !b.gameObject.activeInHierarchy || fundo.bounds.size.y < 0.0001f) return;
            var t = bt.Go.transform;
            if (bt.Escala < 0f)
            {
                // Scale is reset to one so the collider's natural height can be measured.
                t.localScale = Vector3.one;
                float alturaDoBotao = bt.Area.bounds.size.y;
                float alvo = fundo.bounds.size.y * 0.45f;
                // For a background 1.0 high and a button 0.9 high, the target is 0.45, giving
                // scale 0.5, clamped to 0.2–1.5; a zero-height collider gives 0.7.
                bt.Escala = alturaDoBotao > 0.0001f ? Mathf.Clamp(alvo / alturaDoBotao, 0.2f, 1.5f) : 0.7f;
                t.localScale = new Vector3(bt.Escala, bt.Escala, 1f);
            }
            var caixa = fundo.bounds;
            var area = bt.Area.bounds;
            float margem = caixa.size.y * 0.18f;
            // Offset between the collider's centre and the pivot, so the collider, not the pivot,
            // is aligned.
            Vector3 desvio = area.center - t.position;
            float z = b.TextArea != null ? b.TextArea.transform.position.z : t.position.z;
            // The left edge of the collider sits one margin (18% of the bubble height) inside the
            // background's left edge; z is 0.01 in front of the bubble text.
            t.position = new Vector3(caixa.min.x + margem + area.size.x * 0.5f - desvio.x, caixa.center.y - desvio.y, z - 0.01f);
        }

        private void TirarBotao(int numero)
        {
            Botao bt;
            if (_botoes.TryGetValue(numero, out bt))
            {
                if (bt.Go != null) UnityEngine.Object.Destroy(bt.Go);
                _botoes.Remove(numero);
            }
        }

        private void TirarBotoes()
        {
            foreach (var bt in _botoes.Values) if (bt.Go != null) UnityEngine.Object.Destroy(bt.Go);
            _botoes.Clear();
        }

        internal void Clicou(int numero)
        {
            // Clicks are ignored while the feature is inactive or another analysis is pending.
            if (!EstadoDoEspiao.Ativo || _analisando != 0) return;
            if (EstadoDoEspiao.Analises <= 0) { Avisar("sem análises · faça " + TasksTexto(Math.Max(1, EstadoDoEspiao.FaltamTasks)) + " para ganhar 1"); return; }
            // Set before the request, so further clicks are ignored and every button greys until
            // the callback runs.
            _analisando = numero;
            _analisandoDesde = UnityEngine.Time.unscaledTime;
            EstadoDoEspiao.Analisar(numero, (codigo, motivo) =>
            {
                _analisando = 0;
                // Code 200 clears the notice so the counter line returns. Known reasons get their
                // own text, code 0 means no connection, and anything else shows the code.
                if (codigo == 200) _aviso = null;
                else if (motivo == "sem-analises") Avisar("sem análises · faça " + TasksTexto(Math.Max(1, EstadoDoEspiao.FaltamTasks)) + " para ganhar 1");
                else if (motivo == "morto") Avisar("você morreu");
                else if (motivo == "nao-existe") Avisar("essa mensagem não existe mais");
                else if (codigo == 0) Avisar("sem conexão com o servidor");
                else Avisar("não deu para analisar agora (" + codigo + ")");
            });
        }

        // A linha do Espião é um clone do contador de caracteres do campo do chat,
        // encostada na borda esquerda do fundo do chat.
        private void LinhaDoChat(ChatController chat, float agora)
        {
            var campo = chat != null ? chat.freeChatField : null;
            var contador = campo != null ? campo.charCountText : null;
            if (contador == null) return;
            // The clone is rebuilt when the counter has moved under a different parent.
            if (_linhaDoChat == null || _linhaDoChat.transform.parent != contador.transform.parent)
            {
                if (_linhaDoChat != null) UnityEngine.Object.Destroy(_linhaDoChat.gameObject);
                var go = UnityEngine.Object.Instantiate(contador.gameObject, contador.transform.parent);
                go.name = "BelreRenEspiaoNoChat";
                foreach (var l in go.GetComponentsInChildren<TextTranslatorTMP>(true))
                    UnityEngine.Object.Destroy(l);
                _linhaDoChat = go.GetComponent<TextMeshPro>();
                if (_linhaDoChat == null) { UnityEngine.Object.Destroy(go); return; }
                // Centred alignment, which the positioning below relies on by adding half the
                // width.
                _linhaDoChat.alignment = TextAlignmentOptions.Center;
                _linhaDoChat.enableWordWrapping = false;
                _linhaDoChat.richText = true;
            }
            if (!_linhaDoChat.gameObject.activeSelf) _linhaDoChat.gameObject.SetActive(true);
            string texto = TextoDoChat(agora);
            // The text is set and the mesh rebuilt only when the text changes.
            if (_linhaDoChat.text != texto)
            {
                _linhaDoChat.text = texto;
                Redesenhar(_linhaDoChat);
            }
            // NaN marks that no background edge could be read; the line then keeps its last
            // position.
            float esquerda = float.NaN;
            try { if (chat.backgroundImage != null) esquerda = chat.backgroundImage.bounds.min.x; }
            catch { }
            if (float.IsNaN(esquerda)) return;
            float escala = Mathf.Abs(_linhaDoChat.transform.lossyScale.x);
            // Preferred width times the world scale gives the width in world units.
            float largura = _linhaDoChat.GetPreferredValues(texto).x * escala;
            Vector3 p = contador.transform.position;
            // Centre placed half a width right of a 0.25 margin, so the text starts 0.25 inside
            // the chat background's left edge.
            _linhaDoChat.transform.position = new Vector3(esquerda + 0.25f + largura * 0.5f, p.y, p.z);
        }

        private static void Redesenhar(TextMeshPro t)
        {
            // Rebuilds the mesh for the new text right away; failures are ignored.
            try { t.ForceMeshUpdate(false, false); }
            catch { }
        }

        // O texto sem as tags de rich text.
        private static string TextoPuro(string s)
        {
            // Null gives "", and text with no '<' is returned as is. "<color=#FF4040>[IMPOSTOR
            // 1]</color> #3" becomes "[IMPOSTOR 1] #3".
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s ?? "";
            var sb = new StringBuilder(s.Length);
            bool dentro = false;
            foreach (char ch in s)
            {
                if (ch == '<') dentro = true;
                else if (ch == '>') dentro = false;
                else if (!dentro) sb.Append(ch);
            }
            return sb.ToString();
        }

        internal int Botoes => _botoes.Count;

        internal bool TemBotao(int numero) => _botoes.ContainsKey(numero);

        internal TextMeshPro LinhaDoChat_ => _linhaDoChat;

        /// <summary>
        /// Escala -1 means not sized yet; Aceso -1 means no enabled state applied yet.
        /// </summary>
        private sealed class Botao
        {
            internal GameObject Go;
            internal ChatInputFieldButton Cb;
            internal PassiveButton Pb;
            internal Collider2D Area;
            internal float Escala = -1f;
            internal int Aceso = -1;
        }
    }
}
