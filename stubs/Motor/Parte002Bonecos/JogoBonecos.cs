// Stand-in do jogo (Assembly-CSharp, PowerTools) para os bonecos do 002: o animador de sprites anda
// com o tempo; a animação de efeito de papel sai da lista do dono quando acaba; o jogador que
// entrou no duto some quando a animação de entrar termina; a metamorfose troca a roupa que o
// jogador mostra.
using UnityEngine;

namespace PowerTools
{
    public partial class SpriteAnim
    {
        /// <summary>Anda o clipe que toca: de 0 a 1 no comprimento dele; o que não repete para no fim.</summary>
        void Update()
        {
            if (!Playing || Clip == null || Clip.length <= 0f) return;
            float t = NormalizedTime + UnityEngine.Time.deltaTime / Clip.length;
            if (t < 1f) { NormalizedTime = t; return; }
            if (Clip.isLooping) { NormalizedTime = t % 1f; return; }
            NormalizedTime = 1f;
            Playing = false;
        }
    }
}

namespace UnityEngine
{
    public partial class AnimationClip
    {
        public bool isLooping { get; set; }
    }
}

public partial class RoleEffectAnimation
{
    /// <summary>Acabou a animação (a que não repete): sai da lista do jogador e é destruída.</summary>
    void Update()
    {
        if (Animator == null || Animator.Playing || Animator.NormalizedTime < 1f) return;
        var dono = GetComponentInParent<PlayerControl>();
        if (dono != null) dono.currentRoleAnimations.Remove(this);
        Destroy(gameObject);
    }
}

public partial class PlayerAnimations
{
    /// <summary>Terminou a animação de entrar no duto: o jogador está lá dentro e não aparece.</summary>
    void Update()
    {
        if (Animator == null || Animator.Playing || Animator.Clip == null || Animator.Clip != group.EnterVentAnim) return;
        var pc = GetComponentInParent<PlayerControl>();
        if (pc == null || !pc.inVent) return;
        var corpo = pc.cosmetics != null ? pc.cosmetics.currentBodySprite.BodySprite : null;
        if (corpo != null && corpo.enabled) corpo.enabled = false;
    }
}

public partial class PlayerControl
{
    /// <summary>A roupa de quem o metamorfo virou; nula, ele mostra a própria (DefaultOutfit).</summary>
    public NetworkedPlayerInfo.PlayerOutfit Metamorfose;
}
