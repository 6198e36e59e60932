// Stand-in do jogo (Assembly-CSharp) para o mundo 3D do 002: a câmera de segurança liga a animação
// dela enquanto alguém olha as câmeras (o desenho troca de quadro a cada 0,1 s) e volta ao desenho
// parado quando desliga.
using UnityEngine;

public partial class SurvCamera
{
    Sprite _parado, _outro;
    bool _ligada;
    float _relogio;

    public void SetAnimation(bool ligada)
    {
        var r = GetComponent<SpriteRenderer>();
        _ligada = ligada;
        if (r == null || r.sprite == null) return;
        if (_parado == null)
        {
            _parado = r.sprite;
            _outro = Sprite.Create(_parado.texture, _parado.rect, new Vector2(0.5f, 0.5f), _parado.pixelsPerUnit);
        }
        if (!ligada) r.sprite = _parado;
    }

    void Update()
    {
        if (!_ligada) return;
        _relogio += Time.deltaTime;
        if (_relogio < 0.1f) return;
        _relogio = 0f;
        var r = GetComponent<SpriteRenderer>();
        if (r != null) r.sprite = r.sprite == _parado ? _outro : _parado;
    }
}
