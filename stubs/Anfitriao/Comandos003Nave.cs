// A nave da fila (o "multiverso") do 003 no anfitrião de exemplo: o que o jogo guarda fora da cena e a nave
// empresta no menu (o molde do saguão entre os objetos que o cliente sabe criar), e o clique num alvo da nave
// (tripulante, mapa, botão do cartão), que não é botão do jogo: o mouse vai até ele pela câmera que o desenha.
using System;
using System.Linq;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos003Nave
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Ligar()
        {
            // O cliente do jogo tem o molde do saguão entre os objetos que sabe criar (desligado, fora das cenas).
            Mundo.MontouMenu += () =>
            {
                var c = Mundo.Cliente();
                if (c.NonAddressableSpawnableObjects.ToArray().Any(o => o != null && o.TryCast<LobbyBehaviour>() != null)) return;
                var molde = new GameObject("LobbyPrefab");
                molde.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(molde);
                c.NonAddressableSpawnableObjects.Add(molde.AddComponent<LobbyBehaviour>());
            };
        }

        [Comando("nave", "ALVO: clica na nave da fila o objeto ativo cujo caminho termina em ALVO (ou cujo texto é ALVO): o mouse vai até ele pela câmera que o desenha, aperta e solta (rode quadros depois)")]
        static void Nave(Anfitriao a, string arg)
        {
            var nome = arg.Trim();
            var alvo = Motor.Laco.Objetos().LastOrDefault(g => g.activeInHierarchy && Motor.Laco.Caminho(g).EndsWith(nome, StringComparison.Ordinal))
                ?? Motor.Laco.Objetos().LastOrDefault(g => g.activeInHierarchy && g.GetComponent<TMPro.TextMeshPro>()?.text == nome)
                ?? throw new ArgumentException($"não há {nome} ativo");
            // O que está no HUD, a câmera do HUD; o resto, a câmera mais à frente que vê a camada do objeto.
            var hud = alvo.GetComponentInParent<HudManager>();
            var camHud = hud != null ? hud.UICamera : null;
            var cam = camHud ?? UnityEngine.Object.FindObjectsOfType<Camera>().ToArray()
                .Where(c => c.enabled && (c.cullingMask & (1 << alvo.layer)) != 0 && c.GetComponentInParent<HudManager>() == null)
                .OrderByDescending(c => c.depth).FirstOrDefault() ?? throw new InvalidOperationException("nenhuma câmera vê " + nome);
            var tela = cam.WorldToScreenPoint(alvo.transform.position);
            Motor.Entrada.Mouse = new Vector3(tela.x, tela.y, 0);
            Motor.Entrada.Tocar(KeyCode.Mouse0);
        }
    }
}
