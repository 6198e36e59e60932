using UnityEngine;

namespace JalveTro;

internal sealed class Alvo
{
    public float Raio = 0.14f;
    public Vector3 Normal = Vector3.up;
    public bool Ativo = true;
    public bool Liberada = true;
    public string Nome;
    public TipoAlvo Tipo;
    public Vector3 Pos;
    public bool PrecisaRede;
    public PortaPista Porta;           // scanner da porta
    public Gangorra Gangorra;
    public bool Final;
    public TipoMao Mao;                // que mão serve
    public bool Pego;
    public Transform Braco;            // a alavanca de puxar
    public float Puxado;
    // a luz da peça; com Brilho, cada vértice é tingido pelo seu brilho
    public Mesh MalhaLuz;
    public float[] Brilho;             // 0..1 por vértice
    public float Progresso;
    public bool Preso;
    public float Pisca;
    public GameObject Enfeite;
    // o scanner tem um desenho e uma malha de luz por lado; LadoDoScanner troca o que aparece
    public Transform EncaixeD, EncaixeE;
    public GameObject DesenhoD, DesenhoE;
    public Vector3 MolduraCentro;
    public Vector2 MolduraTam;
    public Mesh LuzD, LuzE;
    public float[] BrilhoD, BrilhoE;   // brilho por vértice de cada lado
    /// <summary>
    /// The red component of -1 ensures the first Cor call never matches and always applies.
    /// </summary>
    private Color _corAtual = new(-1, 0, 0);
    private bool _desenhoE;

    public void LadoDoScanner(bool esquerda)
    {
        // Does nothing unless both drawings exist and the side actually changes.
        if (DesenhoD == null || DesenhoE == null || esquerda == _desenhoE) return;
        _desenhoE = esquerda;
        DesenhoD.SetActive(!esquerda);
        DesenhoE.SetActive(esquerda);
        MalhaLuz = esquerda ? LuzE : LuzD;
        Brilho = esquerda ? BrilhoE : BrilhoD;
        // reaplica a cor na malha que passou a aparecer
        var c = _corAtual;
        // Clearing the cache keeps Cor from returning early on an unchanged colour.
        _corAtual = new Color(-1, 0, 0);
        Cor(c);
    }

    // tinge a malha de luz pelo brilho de cada vértice
    public void Cor(Color c)
    {
        if (MalhaLuz == null || c == _corAtual) return;
        _corAtual = c;
        // Per-vertex tint only when there is one brightness value per vertex. Otherwise the whole
        // mesh gets the flat colour.
        if (Brilho != null && Brilho.Length == MalhaLuz.vertexCount)
        {
            var cs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Color32>(Brilho.Length);
            for (var i = 0; i < Brilho.Length; i++)
            {
                // Factor runs from 0.45 to 1.2. Example: brightness 0.5 gives c * 0.825. Channels
                // above 1 are clamped by the Color32 conversion.
                var v = c * (0.45f + 0.75f * Brilho[i]);
                v.a = 1f;
                cs[i] = v;
            }
            MalhaLuz.colors32 = cs;
        }
        else Formas.Recolorir(MalhaLuz, c);
    }
}

internal sealed class BuracoPista
{
    public Rect Area;
    public GameObject ColGo;
    public BoxCollider2D Col;
    public Gangorra Gangorra;
    public bool Ignorando;
}
