// Os comandos dos perdidos da fila da live do 003 no anfitrião de exemplo: o tempo da vez que passa no
// serviço (quem foi chamado e não chega fica "perdendo" a vez, depois perdido), a ejeção da reunião como o
// jogo a abre e a lembrança de uma partida que o servidor do jogo guarda no serviço.
using System;
using System.Linq;
using System.Net.Http;
using InnerNet;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos003Perdidos
    {
        [Comando("prazo-br", "SEG [eu]: o tempo da vez passa SEG segundos na fila do último criador (eu: a deste PC); com menos de 30 s, quem foi chamado está perdendo a vez; passado o prazo, ficou perdido")]
        static void Prazo(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var id = p.Length > 1 && p[1] == "eu" ? Comandos003Live.Eu().Id : Comandos003Live._live.Id;
            if (id == null) throw new InvalidOperationException("nenhum criador ao vivo (live-br)");
            Comandos003Live.Mandar(HttpMethod.Post, Comandos003Live.Servico + "filas/" + id + "/prazo", new { segundos = int.Parse(p[0]) });
            a.Saida.WriteLine($"[anfitrião] o prazo da vez andou {p[0]} s");
        }

        [Comando("exilar", "ID | fim: a reunião ejeta o jogador ID (a tela da ejeção, com ele atravessando o espaço); fim: a ejeção acaba e ele fica morto")]
        static void Exilar(Anfitriao a, string arg)
        {
            var velha = ExileController.Instance;
            if (arg.Trim() == "fim")
            {
                if (velha == null) throw new InvalidOperationException("não há ejeção");
                velha.WrapUp();
                return;
            }
            if (velha != null) UnityEngine.Object.DestroyImmediate(velha.gameObject);
            var quem = PlayerControl.AllPlayerControls.ToArray().FirstOrDefault(p => p != null && p.PlayerId == byte.Parse(arg.Trim()))
                       ?? throw new ArgumentException($"não há jogador {arg.Trim()}");
            var reuniao = MeetingHud.Instance;
            if (reuniao != null) UnityEngine.Object.DestroyImmediate(reuniao.gameObject);
            // Como no jogo: a tela da ejeção vai na câmera, com o boneco de quem sai e os dois textos.
            var ex = new GameObject("ExileController").AddComponent<ExileController>();
            ex.gameObject.SetActive(false);
            if (Camera.main != null) ex.transform.SetParent(Camera.main.transform, false);
            ex.transform.localPosition = new Vector3(0f, 0f, -40f);
            var boneco = new GameObject("Player");
            boneco.transform.SetParent(ex.transform, false);
            ex.Player = boneco.AddComponent<PoolablePlayer>();
            var cos = new GameObject("Cosmetics").AddComponent<CosmeticsLayer>();
            cos.transform.SetParent(boneco.transform, false);
            cos.nameText = Texto("Names", cos.transform, "", 0.7f);
            ex.Text = Texto("Text", ex.transform, "", 0.9f);
            ex.ImpostorText = Texto("ImpostorText", ex.transform, "", 0.5f);
            bool impostor = quem.Data.Role != null && quem.Data.Role.IsImpostor;
            int faltando = PlayerControl.AllPlayerControls.ToArray().Count(p => p != null && p != quem && !p.Data.IsDead && p.Data.Role != null && p.Data.Role.IsImpostor);
            ex.BeginForTesting(quem.Data.DefaultOutfit, false, impostor, true, faltando, 0);
            ex.initData.networkedPlayer = quem.Data;
            a.Saida.WriteLine($"[anfitrião] ejeção: {quem.Data.PlayerName}");
        }

        static TMPro.TextMeshPro Texto(string nome, Transform pai, string texto, float y)
        {
            var t = new GameObject(nome).AddComponent<TMPro.TextMeshPro>();
            t.transform.SetParent(pai, false);
            t.transform.localPosition = new Vector3(0f, y, 0f);
            t.text = texto;
            return t;
        }
    }
}
