// O que o jogo teria aberto para o 001 (RaldeVel) no anfitrião de exemplo: na partida, os botões do HUD
// (matar, usar, denunciar, sabotar, duto, habilidade, opções...), o teclado que trata o HUD, o
// gerenciador do jogo com o molde do corpo. E o que "mostrar" diz das malhas dos braços e dos alvos dos
// botões do impostor.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos001
    {
        [ModuleInitializer]
        internal static void Ligar()
        {
            Mundo.MontouPartida += MontarHud;
            Mundo.MontouSala += MontarHud;
            Anfitriao.Detalhes.Add(c => c is MeshFilter f && f.sharedMesh != null ? $"malha={f.sharedMesh.vertexCount}v" : null);
            Anfitriao.Detalhes.Add(c => c switch
            {
                KillButton k => "alvo=" + (k.currentTarget != null ? k.currentTarget.name : "-"),
                VentButton v => "alvo=" + (v.currentTarget != null ? v.currentTarget.name : "-"),
                _ => null,
            });
        }

        static T Botao<T>(HudManager hud, string nome, Vector3 onde) where T : Component
        {
            var go = new GameObject(nome);
            go.transform.SetParent(hud.transform, false);
            go.transform.localPosition = onde;
            var g = new GameObject("Graphic").AddComponent<SpriteRenderer>();
            g.transform.SetParent(go.transform, false);
            g.sprite = Mundo.SpriteEmBranco(115, 115);
            var rotulo = new GameObject("Text_TMP").AddComponent<TMPro.TextMeshPro>();
            rotulo.transform.SetParent(go.transform, false);
            rotulo.text = nome;
            go.AddComponent<BoxCollider2D>().size = new Vector2(1.15f, 1.15f);
            go.AddComponent<PassiveButton>().buttonText = rotulo;
            var c = go.AddComponent<T>();
            if (c is ActionButton ab)
            {
                ab.graphic = g;
                ab.buttonLabelText = rotulo;
                ab.cooldownTimerText = new GameObject("Timer").AddComponent<TMPro.TextMeshPro>();
                ab.cooldownTimerText.transform.SetParent(go.transform, false);
            }
            return c;
        }

        /// <summary>Os botões do HUD, em coluna no canto de baixo à direita, como no jogo.</summary>
        static void MontarHud()
        {
            var hud = HudManager.Instance;
            // O botão USAR, o analógico, o chat, os avisos e o aviso de morte o HUD já tem (Comandos002Vista, Comandos003).
            if (hud == null || hud.KillButton != null) return;
            hud.KillButton = Botao<KillButton>(hud, "KillButton", new Vector3(3.3f, -2.3f, -9f));
            hud.ReportButton = Botao<ActionButton>(hud, "ReportButton", new Vector3(4.5f, -1.1f, -9f));
            hud.SabotageButton = Botao<ActionButton>(hud, "SabotageButton", new Vector3(3.3f, -1.1f, -9f));
            hud.ImpostorVentButton = Botao<VentButton>(hud, "ImpostorVentButton", new Vector3(2.1f, -2.3f, -9f));
            // Os cliques dos botões do impostor (os alvos o jogador local põe a cada passo).
            hud.KillButton.GetComponent<PassiveButton>().OnClick.AddListener((System.Action)hud.KillButton.DoClick);
            hud.ImpostorVentButton.GetComponent<PassiveButton>().OnClick.AddListener((System.Action)hud.ImpostorVentButton.DoClick);
            hud.AbilityButton = Botao<ActionButton>(hud, "AbilityButton", new Vector3(2.1f, -1.1f, -9f));
            hud.SettingsButton = Botao<PassiveButton>(hud, "MenuButton", new Vector3(4.6f, 2.6f, -9f));
            if (GameManager.Instance == null)
                new GameObject("GameManager").AddComponent<GameManager>().deadBodyPrefab = new[] { MoldeDoCorpo() };
        }

        static DeadBody _moldeDoCorpo;

        /// <summary>O molde do corpo: um modelo (prefab) ativo que o jogo guarda fora de cena; a cópia nasce ativa.</summary>
        static DeadBody MoldeDoCorpo()
        {
            if (_moldeDoCorpo != null) return _moldeDoCorpo;
            var go = new GameObject("DeadBody") { ForaDeCena = true };
            _moldeDoCorpo = go.AddComponent<DeadBody>();
            go.AddComponent<CircleCollider2D>().radius = 0.3f;
            var r = new GameObject("Sprite").AddComponent<SpriteRenderer>();
            r.transform.SetParent(go.transform, false);
            r.sprite = Mundo.SpriteEmBranco(80, 60);
            _moldeDoCorpo.bodyRenderers = new[] { r };
            return _moldeDoCorpo;
        }
    }
}
