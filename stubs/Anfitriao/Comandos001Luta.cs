// O que o anfitrião de exemplo mostra para a luta do 001 (RaldeVel) contra o gigante: no "mostrar", se a sirene
// toca, e o jogador que os outros não veem (quem está no porão, visto de cima).
using System.Runtime.CompilerServices;

namespace Anfitriao
{
    static class Comandos001Luta
    {
        [ModuleInitializer]
        internal static void Ligar()
        {
            Anfitriao.Detalhes.Add(c => c is UnityEngine.AudioSource s && s.clip != null && s.gameObject.name == "RaldeVel_sirene"
                ? $"clipe={s.clip.name}{(s.isPlaying ? " tocando" : "")}{(s.loop ? " em laço" : "")}" : null);
            Anfitriao.Detalhes.Add(c => c is PlayerControl p && !p.Visible ? "invisível" : null);
        }
    }
}
