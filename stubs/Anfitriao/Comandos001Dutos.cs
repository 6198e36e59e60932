// O que o anfitrião de exemplo mostra e faz para o ambiente da nave do 001 (RaldeVel): no "mostrar", no
// pulso "RaldeVel", os resumos que o próprio código tem das tampas dos dutos, dos presos nos buracos, das
// portas seguradas, das decorações arrancadas, das câmeras de segurança e das tarefas feitas com o braço;
// se a porta do jogo está aberta; o som que os braços tocam.
// Na nave, os enfeites que o mapa desenha de cenário (uma cadeira e um caixote na Cafeteria) e as tarefas de
// cada console (o lixo na Cafeteria, o cartão na Admin, os fios na Electrical).
// Comando: o jogador local abre o minijogo de uma tarefa dele (o jogo o abre no console).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using RaldeVel.Jogo;

namespace Anfitriao
{
    static class Comandos001Dutos
    {
        [ModuleInitializer]
        internal static void Ligar()
        {
            Mundo.MontouPartida += Enfeites;
            Mundo.MontouPartida += () =>
            {
                foreach (var c in ShipStatus.Instance.AllConsoles)
                    if (_tarefas.TryGetValue(c.Room, out var t)) c.TaskTypes = new[] { t };
            };
            Anfitriao.Detalhes.Add(c => c is PulsoBracos
                ? $"{Dutos.Resumo()} | {Presos.Resumo()} [{Presos.Ultimo}] | {Portas.Resumo()} | {Decoracoes.Resumo()} | {CamerasDeSeguranca.Resumo()} | {TarefasComBraco.Resumo()}"
                : null);
            // A porta do jogo (aberta ou fechada) e o som que os braços tocam.
            Anfitriao.Detalhes.Add(c => c is PlainDoor d ? (d.IsOpen ? "aberta" : "fechada") : null);
            Anfitriao.Detalhes.Add(c => c is UnityEngine.AudioSource s && s.clip != null && s.transform.parent?.name == "RaldeVel_sons"
                ? $"clipe={s.clip.name}" : null);
        }

        /// <summary>Os enfeites de cenário: figuras do navio sem colisor de parede, longe de consoles, dutos e portas.</summary>
        static void Enfeites()
        {
            var nave = ShipStatus.Instance;
            var sala = nave?.AllRooms.FirstOrDefault(r => r.RoomId == SystemTypes.Cafeteria);
            if (sala == null) return;
            UnityEngine.SpriteRenderer Enfeite(string nome, float x, float y, int l, int h)
            {
                var sr = new UnityEngine.GameObject(nome).AddComponent<UnityEngine.SpriteRenderer>();
                sr.transform.SetParent(sala.transform, false);
                sr.transform.localPosition = new UnityEngine.Vector3(x, y, y / 1000f);
                sr.sprite = Mundo.SpriteEmBranco(l, h);
                return sr;
            }
            Enfeite("cafeteria_chair", 0.5f, -1.5f, 50, 60);
            // O caixote tem corpo: o colisor dele some enquanto ele está fora do lugar.
            Enfeite("crate", -1.5f, 1.5f, 80, 80).gameObject.AddComponent<UnityEngine.BoxCollider2D>().size = new UnityEngine.Vector2(0.8f, 0.8f);
        }

        static readonly System.Collections.Generic.Dictionary<SystemTypes, TaskTypes> _tarefas = new()
        {
            [SystemTypes.Cafeteria] = TaskTypes.EmptyGarbage, [SystemTypes.Admin] = TaskTypes.SwipeCard, [SystemTypes.Electrical] = TaskTypes.FixWiring,
        };

        [Comando("minijogo", "lixo|cartao|fios: o jogador local abre o minijogo da tarefa dele (esvaziar o lixo, passar o cartão, ligar os fios)")]
        static void Minijogo(Anfitriao a, string arg)
        {
            var eu = PlayerControl.LocalPlayer ?? throw new ArgumentException("sem jogador local");
            if (Minigame.Instance != null) throw new ArgumentException("já há uma tela aberta");
            var hud = HudManager.Instance ?? throw new ArgumentException("sem HUD");
            var tipo = arg switch
            {
                "lixo" => TaskTypes.EmptyGarbage, "cartao" => TaskTypes.SwipeCard, "fios" => TaskTypes.FixWiring,
                _ => throw new ArgumentException($"minijogo desconhecido: {arg}"),
            };
            var tarefa = eu.GetComponentsInChildren<NormalPlayerTask>().FirstOrDefault(t => t.TaskType == tipo);
            if (tarefa == null)
            {
                tarefa = new UnityEngine.GameObject("Tarefa " + tipo).AddComponent<NormalPlayerTask>();
                tarefa.transform.SetParent(eu.transform, false);
                tarefa.TaskType = tipo;
                tarefa.StartAt = _tarefas.First(k => k.Value == tipo).Key;
                eu.myTasks.Add(tarefa);
            }
            var go = new UnityEngine.GameObject(arg switch { "lixo" => "EmptyGarbageMinigame", "cartao" => "CardSlideGame", _ => "WireMinigame" });
            go.transform.SetParent(hud.transform, false);
            Minigame mg = arg switch
            {
                "lixo" => go.AddComponent<EmptyGarbageMinigame>(), "cartao" => go.AddComponent<CardSlideGame>(), _ => go.AddComponent<WireMinigame>(),
            };
            mg.MyTask = tarefa;
        }
    }
}
