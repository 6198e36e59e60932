// Stand-in da animação de ejeção do jogo (ExileController): quem sai atravessa a tela da esquerda para a
// direita, girando, durante Duration; depois fica parado até o jogo fechar a tela (WrapUp).
using UnityEngine;

public partial class ExileController : MonoBehaviour
{
    /// <summary>Segundos desde que a ejeção começou.</summary>
    public float Passou;

    void Update()
    {
        if (Player == null || Passou >= Duration) return;
        Passou = Mathf.Min(Passou + Time.deltaTime, Duration);
        float f = Passou / Duration;
        Player.transform.localPosition = new Vector3(Mathf.Lerp(-6f, 6f, f), 0f, -1f);
        Player.transform.localEulerAngles = new Vector3(0f, 0f, -120f * Passou);
    }

    /// <summary>A ejeção acaba: quem saiu fica morto e a tela fecha.</summary>
    public void WrapUp()
    {
        if (initData?.networkedPlayer != null) initData.networkedPlayer.IsDead = true;
        Destroy(gameObject);
    }
}
