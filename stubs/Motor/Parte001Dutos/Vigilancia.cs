// Stand-in do jogo (Assembly-CSharp) para as câmeras de segurança do 001: ao abrir, a tela de vigilância
// põe uma câmera de cena sobre cada câmera de segurança do navio (no ponto dela mais o Offset), cada uma
// desenhando na textura da sua janela; a tela do Polus, uma só, sobre a câmera escolhida. Nada é desenhado.
using UnityEngine;

public partial class SurveillanceMinigame
{
    void Start()
    {
        var nave = ShipStatus.Instance;
        if (nave == null) return;
        var todas = nave.AllCameras;
        for (int i = 0; i < todas.Length; i++)
        {
            var c = new GameObject("Camera " + i).AddComponent<Camera>();
            c.transform.SetParent(transform, false);
            c.orthographic = true;
            c.orthographicSize = 3f;
            c.enabled = false;
            c.targetTexture = new RenderTexture(256, 256, 16) { name = "vigilância " + i };
            c.transform.position = todas[i].transform.position + todas[i].Offset + new Vector3(0f, 0f, -1f);
        }
    }
}

public partial class PlanetSurveillanceMinigame
{
    void Start()
    {
        var nave = ShipStatus.Instance;
        if (nave == null || currentCamera < 0 || currentCamera >= nave.AllCameras.Length) return;
        Camera = new GameObject("Camera").AddComponent<Camera>();
        Camera.transform.SetParent(transform, false);
        Camera.orthographic = true;
        Camera.enabled = false;
        Camera.targetTexture = new RenderTexture(256, 256, 16) { name = "vigilância" };
        var alvo = nave.AllCameras[currentCamera];
        Camera.transform.position = alvo.transform.position + alvo.Offset + new Vector3(0f, 0f, -1f);
    }
}
