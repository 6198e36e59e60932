// Stand-in do jogo (Assembly-CSharp) para o mundo 3D do 002: entrar e sair do duto como o jogo faz
// (o jogador fica no duto, o duto de agora é guardado, a animação do duto troca o desenho dele por
// meio segundo).
using System;
using UnityEngine;

public partial class Vent
{
    /// <summary>O desenho do duto parado, guardado na primeira animação.</summary>
    Sprite _parado;
    float _anima;

    /// <summary>A animação do duto: outro quadro no lugar do desenho parado, por 0,5 s.</summary>
    void Animar()
    {
        if (myRend == null || myRend.sprite == null) return;
        if (_parado == null) _parado = myRend.sprite;
        var t = _parado.texture;
        myRend.sprite = Sprite.Create(t, _parado.rect, new Vector2(0.5f, 0.5f), _parado.pixelsPerUnit);
        _anima = 0.5f;
    }

    void Update()
    {
        if (_anima <= 0f) return;
        _anima -= Time.deltaTime;
        if (_anima <= 0f && myRend != null && _parado != null) myRend.sprite = _parado;
    }

    /// <summary>O jogador pula no duto: fica nele, em cima dele; o duto anima.</summary>
    public void EnterVent(PlayerControl pc)
    {
        pc.inVent = true;
        pc.NetTransform.SnapTo(transform.position);
        if (pc == PlayerControl.LocalPlayer) currentVent = this;
        Animar();
    }

    /// <summary>O jogador sai do duto; o duto anima.</summary>
    public void ExitVent(PlayerControl pc)
    {
        pc.inVent = false;
        if (pc == PlayerControl.LocalPlayer && currentVent == this) currentVent = null;
        Animar();
    }
}
