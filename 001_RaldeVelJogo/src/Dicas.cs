using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo {
    // Linhas de ajuda no centro do ecra: o que aconteceu, o que falta. Ficam em fila, sem
    // bloquear a partida, e apagam-se sozinhas. Ligadas nas opcoes.
    internal static class Dicas {
        private static GameObject _go;
        private static SpriteRenderer _caixa;
        private static TextMeshPro _texto;
        private static readonly Queue<Dica> _fila = new();
        private static Dica _agora;
        private static float _desde;
        private static float _alfa;
        private static float _ultimoEm = -99f;
        private static string _ultimoTexto;
        public static int Mostradas;

        // A linha que se esta a mostrar agora e a largura da caixa em fracao do ecra.
        public static string TextoAgora => _agora == null ? "" : _agora.Texto;
        public static float Largura;
        public static float LarguraMax;

        public static void Mostrar(string texto, float segundos = -1f, bool sempre = false) {
            if (string.IsNullOrEmpty(texto)) return;
            // "sempre" ignores the off option. If the setting is not loaded yet, hints are shown.
            if (!sempre && Ajustes.DicasLigadas != null && !Ajustes.DicasLigadas.Value) return;
            float agora = Time.unscaledTime;
            if (texto == _ultimoTexto && agora - _ultimoEm < 8f) return; // a mesma dica re-pedida cedo, nao volta a encher
            _ultimoTexto = texto;
            _ultimoEm = agora;
            if (_fila.Count >= 8) _fila.Dequeue(); // em rajada, fica com as mais novas
            // The default time grows with length and is clamped to 4–9 s. For example, 40
            // characters gives 2.5 + 2.4 = 4.9 s.
            if (segundos <= 0f) segundos = Mathf.Clamp(2.5f + 0.06f * texto.Length, 4f, 9f);
            _fila.Enqueue(new Dica { Texto = texto, Segundos = Math.Max(2f, segundos) });
        }

        // Um contador substitui o contador anterior (na fila ou a mostrar-se) de imediato;
        // se estiver a correr uma dica normal, entra na fila atras dela.
        public static void Contador(string texto, float segundos = 1.5f) {
            if (string.IsNullOrEmpty(texto)) return;
            if (Ajustes.DicasLigadas != null && !Ajustes.DicasLigadas.Value) return;
            var passos = new List<Dica>();
            // The queue is rebuilt with only the normal hints, in their original order, so at most
            // one countdown is ever waiting.
            while (_fila.Count > 0) { var d = _fila.Dequeue(); if (!d.Contador) passos.Add(d); }
            // as dicas normais que havia continuam na fila, sem os contadores antigos
            foreach (var d in passos) _fila.Enqueue(d);
            var novo = new Dica { Texto = texto, Segundos = Math.Max(1f, segundos), Contador = true };
            // A normal hint with the same text as this countdown is dropped if it is requested
            // within 8 seconds.
            _ultimoTexto = texto;
            _ultimoEm = Time.unscaledTime;
            // A countdown takes the place of a countdown already on screen and restarts its timer
            // without fading out first. A normal hint on screen is never interrupted.
            if (_agora == null || _agora.Contador) { _agora = novo; _desde = Time.unscaledTime; Mostradas++; }
            else _fila.Enqueue(novo);
        }

        // O FIM DA PARTIDA: o que estava na fila e o que se via nao se mostra num jogo novo.
        public static void Limpar() {
            _fila.Clear();
            _agora = null;
            _alfa = 0f;
            try { if (_go != null) UnityEngine.Object.Destroy(_go); } catch { }
            _go = null; _caixa = null; _texto = null;
        }

        public static void Quadro(float dt) {
            // When idle and faded, stop early, but keep running while the object is still active
            // so it gets hidden.
            if (_agora == null && _fila.Count == 0 && _alfa < 0.02f) {
                if (_go == null || !_go.activeSelf) return;
            }
            var cam = Camera.main;
            var hud = DestroyableSingleton<HudManager>.InstanceExists ? DestroyableSingleton<HudManager>.Instance : null;
            if (cam == null || hud == null) return;
            float agora = Time.unscaledTime;
            if (_agora == null && _fila.Count > 0) { _agora = _fila.Dequeue(); _desde = agora; Mostradas++; }
            bool mostra = _agora != null && (agora - _desde) < _agora.Segundos;
            // The current hint is let go only once it has faded below 0.02, so the next queued
            // hint never starts until the previous one has faded out.
            if (_agora != null && !mostra && _alfa < 0.02f) _agora = null;
            _alfa = M.Aproxima(_alfa, mostra ? 1f : 0f, mostra ? 6f : 3f, dt);
            if (_alfa < 0.02f && !mostra) {
                if (_go != null && _go.activeSelf) _go.SetActive(false);
                return;
            }
            if (_go == null && !Criar(hud)) return;
            if (!_go.activeSelf) _go.SetActive(true);
            if (_agora != null && _texto.text != _agora.Texto) _texto.text = _agora.Texto;
            float s = cam.orthographicSize / 3f;
            Vector3 pos = cam.ViewportToWorldPoint(new Vector3(0.5f, 0.74f, 0));
            // Colocada num z um pouco mais longe da camera que o botao de usar.
            float zBotao = cam.transform.position.z + 1.5f;
            try { var uc = hud.UseButton != null ? hud.UseButton.graphic : null; if (uc != null) zBotao = uc.transform.position.z + 0.3f; } catch { }
            _go.transform.position = new Vector3(pos.x, pos.y, zBotao);
            _go.transform.localScale = new Vector3(s, s, 1);
            // The box can be at most 3.6 × aspect world units wide, capped at 7.6. At 16:9 that is
            // 6.4.
            float mundoX = Math.Min(7.6f, 3.6f * cam.aspect);
            // The text area is 0.5 narrower than the widest box. It is only resized when the size
            // changes.
            if (Math.Abs((_texto.rectTransform.sizeDelta.x) - (mundoX - 0.5f)) > 0.01f)
                _texto.rectTransform.sizeDelta = new Vector2(mundoX - 0.5f, 1.6f);
            // A largura e a altura da caixa adaptam-se ao que foi escrito.
            float largura = Math.Min(mundoX, 5.2f);
            float altura = 0.5f;
            try {
                var b = _texto.textBounds;
                // Text bounds plus 0.5 padding, at least 1.2 wide and 0.42 high.
                largura = Math.Max(1.2f, Math.Min(mundoX, b.size.x + 0.5f));
                altura = Math.Max(0.42f, b.size.y + 0.28f);
            } catch { }
            // As a share of the screen: at 16:9, 6.4 / (6 × 16/9) = 0.6.
            Largura = largura / (6f * cam.aspect);
            // This only ever grows. Limpar does not reset it.
            LarguraMax = Math.Max(LarguraMax, Largura);
            _caixa.size = new Vector2(largura, altura);
            _caixa.color = new Color(0.08f, 0.09f, 0.12f, 0.95f * _alfa);
            _texto.color = new Color(1, 1, 1, _alfa);
        }

        private static bool Criar(HudManager hud) {
            try {
                int camada = 0, ordem = 0;
                try {
                    var uc = hud.UseButton.graphic;
                    camada = uc.sortingLayerID;
                    // Draw above the use button, with the text one step above the box.
                    ordem = uc.sortingOrder + 6;
                } catch { }
                _go = new GameObject("RaldeVel_dicas");
                _go.hideFlags = HideFlags.HideAndDontSave;
                // The object survives scene loads, so Limpar destroys it and the next hint builds
                // it again.
                UnityEngine.Object.DontDestroyOnLoad(_go);
                var c = new GameObject("caixa");
                c.transform.SetParent(_go.transform, false);
                _caixa = c.AddComponent<SpriteRenderer>();
                _caixa.sprite = BarrasNaTela.Caixa();
                _caixa.drawMode = SpriteDrawMode.Sliced;
                _caixa.sortingLayerID = camada;
                _caixa.sortingOrder = ordem;
                var t = new GameObject("texto");
                t.transform.SetParent(_go.transform, false);
                t.transform.localPosition = new Vector3(0, 0, -0.01f);
                _texto = t.AddComponent<TextMeshPro>();
                try {
                    var fonte = PlayerControl.LocalPlayer.cosmetics.nameText;
                    _texto.font = fonte.font;
                    _texto.fontSharedMaterial = fonte.fontSharedMaterial;
                } catch { }
                _texto.fontSize = 1.6f;
                _texto.alignment = TextAlignmentOptions.Center;
                _texto.enableWordWrapping = true;
                _texto.rectTransform.sizeDelta = new Vector2(7f, 1.2f);
                var r = _texto.GetComponent<MeshRenderer>();
                if (r != null) { r.sortingLayerID = camada; r.sortingOrder = ordem + 1; }
                _go.SetActive(false);
                return true;
            } catch (Exception ex) {
                try { Plugin.Registro.LogWarning("[arms] dicas: " + ex.Message); } catch { }
                // Quadro will try Criar again on the next frame.
                _go = null;
                return false;
            }
        }

        private sealed class Dica {
            public string Texto; public float Segundos; public bool Contador;
        }
    }
}
