// O que o anfitrião de exemplo faz a mais para o 001 (RaldeVel) arrastar gente pro buraco: um evento dos braços
// que chega pela rede de outro jogador (o quadro de evento como o transporte o entrega, com a troca
// FingirRecebida do próprio código, como o "estado-bracos"): quem segurou a mão de quem está no duto
// (AgarrarInicio, detalhe 2 = mão E, 3 = mão D), quem largou (AgarrarFim 8), a queda, etc.
// A câmera do jogo que segue o jogador (a FollowerCamera na Main Camera da partida): a cena do gigante do
// 001 só mexe na câmera, e publica o foco para o 3D do 002 (belreren.arms.foco), quando ela existe.
using System;
using System.Globalization;
using RaldeVel.Nucleo.Rede;

namespace Anfitriao
{
    static class Comandos001Arrastar
    {
        static ushort _seq;

        [Comando("evento-bracos", "ID TIPO ALVO DETALHE [X Y C]: chega pela rede um evento dos braços do jogador ID (TIPO: AgarrarInicio, AgarrarFim, Queda, ...)")]
        static void EventoBracos(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float F(int i) => p.Length > i ? float.Parse(p[i], CultureInfo.InvariantCulture) : 0f;
            var ev = new Evento
            {
                Tipo = Enum.Parse<TipoMensagem>(p[1]),
                Quem = byte.Parse(p[0], CultureInfo.InvariantCulture),
                Alvo = byte.Parse(p[2], CultureInfo.InvariantCulture),
                Detalhe = byte.Parse(p[3], CultureInfo.InvariantCulture),
                Seq = ++_seq,
                A = Evento.Q(F(4)),
                B = Evento.Q(F(5)),
                C = p.Length > 6 ? short.Parse(p[6], CultureInfo.InvariantCulture) : (short)0,
            };
            var quadro = new byte[Evento.Tamanho];
            ev.Escrever(quadro, 0);
            // Fora de uma sala online a rede dos braços está desligada: o anfitrião faz o papel dela.
            bool fingia = RaldeVel.Jogo.RedeBracos.FingirRecebida;
            RaldeVel.Jogo.RedeBracos.FingirRecebida = true;
            try { RaldeVel.Jogo.RedeBracos.ReceberDe(ev.Quem, quadro, quadro.Length); }
            finally { RaldeVel.Jogo.RedeBracos.FingirRecebida = fingia; }
        }

        [Comando("camera-segue", "[ID]: a Main Camera ganha a câmera que segue o jogador ID (padrão o local), como a da partida do jogo")]
        static void CameraSegue(Anfitriao a, string arg)
        {
            var cam = UnityEngine.Camera.main ?? throw new InvalidOperationException("não há Main Camera");
            var pc = string.IsNullOrWhiteSpace(arg) ? PlayerControl.LocalPlayer
                : Array.Find(PlayerControl.AllPlayerControls.ToArray(), p => p.PlayerId == byte.Parse(arg, CultureInfo.InvariantCulture))
                  ?? throw new ArgumentException($"não há jogador {arg}");
            var seg = cam.GetComponent<FollowerCamera>() ?? cam.gameObject.AddComponent<FollowerCamera>();
            seg.SetTarget(pc);
            seg.SnapToTarget();
        }
    }
}
