using UnityEngine;

namespace JalveTro;

// Espaço NOSSO: tudo deitado no chão (Y = altura própria) embaixo do mundo
// do jogo. Paralelo simples: X segue o jogo, Z segue o Y do jogo,
// Y = BaseY + altura. Os caminhos já chegam em coordenada de jogo, então
// viram Espaco.P(x,y,h) só na hora de desenhar.
internal static class Espaco
{
    /// <summary>
    /// Our objects live around this height. Game (x, y) at height h maps to (x, BaseY + h + relief,
    /// y).
    /// </summary>
    public const float BaseY = -5000f; // camada em que nada do mundo do jogo desce (e nada do nosso aparece na câmera dele)

    // Escolhe uma camada (20 a 29) que nem as câmeras do jogo nem outro mod
    // usam, em vez de uma fixa que pode chocar com outra.
    static bool _camadaEscolhida;
    public static void EscolherCamada()
    {
        if (_camadaEscolhida) return;
        _camadaEscolhida = true;
        int usadas = Tomadas;
        try { var cam = Camera.main; if (cam != null) usadas |= cam.cullingMask; } catch { }
        try { if (DestroyableSingleton<HudManager>.InstanceExists && DestroyableSingleton<HudManager>.Instance.UICamera != null) usadas |= DestroyableSingleton<HudManager>.Instance.UICamera.cullingMask; } catch { }
        int boa = -1;
        // The first pass avoids layers either game camera renders plus taken layers. The second
        // pass avoids only taken layers. Only unnamed layers from 20 to 29 qualify. If none
        // qualify, Camada keeps its previous value.
        for (int so = 0; so < 2 && boa < 0; so++)
        {
            int alvo = so == 0 ? usadas : Tomadas;
            for (int i = 20; i <= 29; i++)
                if ((alvo & (1 << i)) == 0)
                {
                    string nm = "";
                    try { nm = Compat12.LayerToName(i); } catch { }
                    if (string.IsNullOrEmpty(nm)) { boa = i; break; }
                }
        }
        if (boa >= 0) Camada = boa;
        CamadaMaos = Camada; int extra = -1;
        // The hands get a second free, unnamed layer. If none exists they share Camada.
        for (int i = 20; i <= 29; i++) if (i != Camada && ((usadas | Tomadas) & (1 << i)) == 0)
        { string nm = ""; try { nm = Compat12.LayerToName(i); } catch { } if (string.IsNullOrEmpty(nm)) { extra = i; break; } }
        CamadaMaos = extra >= 0 ? extra : Camada;
        Plugin.Registro.LogInfo($"[fp] camada do 3D: {Camada}" + (Tomadas != 0 ? $" (tomadas por outro mod: {Tomadas:X})" : ""));
    }

    // Camadas já tomadas (por outro mod ou por conflito com o jogo).
    public static int Tomadas;
    // Uma camada brigou com o jogo: marca como tomada e escolhe de novo.
    public static void TrocarCamada()
    {
        // Marks the current layer taken and clears the guard, so the next EscolherCamada picks
        // again without it.
        Tomadas |= 1 << Camada;
        _camadaEscolhida = false;
    }
    public static int Camada = 20;
    // As mãos ficam numa segunda camada livre (ou na mesma, se não houver).
    public static int CamadaMaos = 21;

    // Relevo opcional do chão: altura extra por (x, y) do jogo.
    public static System.Func<float, float, float> Chao = null;
    public static Vector3 P(float gx, float gy, float h)
    {
        var f = Chao;
        // Chao is read once so a concurrent swap cannot change it mid-call. For example, game (3,
        // 4) with h 1 and no relief gives (3, -4999, 4).
        return new Vector3(gx, BaseY + h + (f != null ? f(gx, gy) : 0f), gy);
    }
    public static Vector3 P(Vector2 g, float h) => P(g.x, g.y, h);
    public static Vector2 DoJogo(Vector3 p) => new Vector2(p.x, p.z);

    // Objetos nossos: na nossa camada, escondidos e sem salvar.
    public static GameObject Objeto(string nome, Transform pai = null)
    {
        var g = new GameObject(nome) { layer = Camada };
        g.hideFlags = HideFlags.HideAndDontSave;
        if (pai != null) g.transform.SetParent(pai, false);
        return g;
    }

    // Listas gerenciadas para arrays do IL2CPP, elemento a elemento.
    public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> Arr(System.Collections.Generic.List<Vector3> l)
    {
        // Each element is copied one by one into a new native array of the same length.
        var a = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(l.Count);
        for (int i = 0; i < l.Count; i++) a[i] = l[i];
        return a;
    }

    public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2> Arr(System.Collections.Generic.List<Vector2> l)
    {
        var a = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(l.Count);
        for (int i = 0; i < l.Count; i++) a[i] = l[i];
        return a;
    }
    public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> Arr(System.Collections.Generic.List<int> l)
    {
        var a = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(l.Count);
        for (int i = 0; i < l.Count; i++) a[i] = l[i];
        return a;
    }

    public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32> Arr(System.Collections.Generic.List<Color32> l)
    {
        var a = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(l.Count);
        for (int i = 0; i < l.Count; i++) a[i] = l[i];
        return a;
    }

    // Mesh/textura nativas não são liberadas sozinhas: destrói no momento certo.
    public static void Destruir(Object o)
    {
        // Null here also covers Unity objects that are already destroyed.
        if (o == null) return;
        try { UnityEngine.Object.Destroy(o); } catch { }
    }
}
