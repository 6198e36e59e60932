using UnityEngine;

namespace JalveTro
{
    internal sealed partial class Tripulante3D
    {
        // Quanto dura cada efeito quando a animação não diz (segundos).
        private static float DuracaoPadrao(string tipo) => tipo switch
        {
            "metamorfo" => 1.5f,
            "carga" => 1f,
            "sumico" => 0.6f,
            "aparece" => 0.6f,
            _ => 1f,
        };

        /// <summary>
        /// Acompanha o efeito de papel que está tocando no jogador: o primeiro da lista dele que o
        /// corpo sabe mostrar. Um efeito novo zera o tempo, os respingos e as cores guardadas; o
        /// mesmo efeito só avança o tempo. Falso quando nenhum toca.
        /// </summary>
        private bool LerEfeito(PlayerControl pc, float dt)
        {
            RoleEffectAnimation achado = null;
            string tipo = null;
            try
            {
                var lista = pc.currentRoleAnimations;
                for (int i = 0; lista != null && i < lista.Count; i++)
                {
                    var ra = lista[i];
                    if (ra == null) continue;
                    tipo = TipoDoEfeito(ra);
                    if (tipo != null) { achado = ra; break; }
                }
            }
            catch
            {
                achado = null;
            }
            if (achado == null)
            {
                _efPtr = 0; _efRa = null; _efTipo = null; _efT = 0f; _efDur = 0f;
                return false;
            }
            if (achado.Pointer != _efPtr)
            {
                _efPtr = achado.Pointer;
                _efRa = achado;
                _efTipo = tipo;
                _efT = 0f;
                _efProxPuf = 0f;
                _efPufs = 0;
                _efCoresIni = null;
                float dur = 0f;
                try { if (achado.Animator != null && achado.Animator.Clip != null) dur = achado.Animator.Clip.length; } catch { }
                _efDur = dur > 0f ? dur : DuracaoPadrao(tipo);
            }
            else
            {
                _efT += dt;
            }
            return true;
        }
    }
}
