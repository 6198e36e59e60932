using RaldeVel.Nucleo;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaldeVel.Jogo
{
    // Um braço inteiro desenhado numa malha só: contorno, braço, manga, mão,
    // dedos e punho da luva, cada região com sua cor. Pontos e cores ficam em
    // arrays nativos reaproveitados; os triângulos só são enviados quando a
    // topologia muda.
    internal sealed class DesenhoDoBraco
    {
        private static Material _material;

        private MalhaDoBraco _malha;
        private readonly GameObject _go;
        private readonly Transform _tr;
        private readonly MeshRenderer _mr;
        private readonly Mesh _mesh;
        private Il2CppStructArray<Vector3> _pontos;
        private Il2CppStructArray<Color32> _cores;
        private bool _triPronto;
        private CoresDoBraco _c;
        private byte _alfa;
        private bool _corPronta;
        public DesenhoDoBraco Aura;
        private readonly Qualidade _q;
        private readonly int _amostras;
        public bool Visivel { get; private set; }

        internal DesenhoDoBraco NovaAura()
        {
            // A aura é criada uma vez, em qualidade baixa.
            return Aura ?? (Aura = new DesenhoDoBraco(_go.name + "_aura", Qualidade.Baixa, _amostras));
        }

        public DesenhoDoBraco(string nome, Qualidade q, int amostras = 0)
        {
            // Quality and sample count are kept so Luva can rebuild the mesh with the same
            // settings.
            _malha = new MalhaDoBraco(q, amostras, false); _q = q; _amostras = amostras;
            _go = new GameObject(nome);
            // Não aparece na hierarquia nem é salvo com a cena.
            _go.hideFlags = HideFlags.HideAndDontSave;
            _go.layer = 0;
            _tr = _go.transform;

            var mf = _go.AddComponent<MeshFilter>();
            _mr = _go.AddComponent<MeshRenderer>();
            _mesh = new Mesh { name = nome };
            // Deformável: os pontos são atualizados a cada quadro.
            _mesh.MarkDynamic();
            mf.mesh = _mesh;
            _mr.sharedMaterial = MaterialComum();
            _mr.shadowCastingMode = ShadowCastingMode.Off;
            _mr.receiveShadows = false;

            // Native buffers sized to the current point count. They must be reallocated whenever
            // the mesh changes shape.
            _pontos = new Il2CppStructArray<Vector3>(_malha.NumPontos);
            _cores = new Il2CppStructArray<Color32>(_malha.NumPontos);
            _go.SetActive(false);
        }

        // Material comum dos braços: o shader de sprites do jogo, ou o interno
        // colorido na falta dele.
        internal static Material MaterialComum()
        {
            // A single material is shared by every arm and created on the first call.
            if (_material != null) return _material;
            Shader sh = null;
            try { sh = Shader.Find("Sprites/Default"); } catch { }
            if (sh == null)
            {
                // Sem achar pelo nome, usa o shader de algum SpriteRenderer vivo.
                try
                {
                    var srs = UnityEngine.Object.FindObjectsOfType<SpriteRenderer>();
                    for (int i = 0; i < srs.Count; i++)
                    {
                        var m = srs[i] != null ? srs[i].sharedMaterial : null;
                        // Only a shader whose name contains "Sprites" is taken.
                        if (m != null && m.shader != null && m.shader.name.Contains("Sprites")) { sh = m.shader; break; }
                    }
                }
                catch { }
            }
            _material = sh != null
                ? new Material(sh)
                : new Material(Shader.Find("Hidden/Internal-Colored"));
            // Not saved with the scene and not unloaded with unused assets.
            _material.hideFlags = HideFlags.HideAndDontSave;
            _material.name = "RaldeVel";
            Plugin.Registro.LogInfo("[arms] material dos braços: " + (_material.shader != null ? _material.shader.name : "?"));
            return _material;
        }

        // Troca entre o braço sem luva e o que traz o punho da luva desenhado na
        // ponta. Só refaz a malha quando isso muda.
        public void Luva(bool sim)
        {
            if (_malha.ComLuva == sim) return;
            _malha = new MalhaDoBraco(_q, _amostras, sim);
            _pontos = new Il2CppStructArray<Vector3>(_malha.NumPontos);
            _cores = new Il2CppStructArray<Color32>(_malha.NumPontos);
            // Clear drops the old triangles, so the new vertex array of a different size can be
            // assigned. The two flags then force triangles and colours to be uploaded again.
            _mesh.Clear();
            _triPronto = false;
            _corPronta = false;
        }

        // Segue a camada do objeto espelhado.
        public void CamadaDoObjeto(int camada)
        {
            try { if (_go.layer != camada) _go.layer = camada; } catch { }
        }

        public void Esconder()
        {
            // The aura is hidden even when this arm is already hidden.
            Aura?.Esconder();
            if (!Visivel) return;
            Visivel = false;
            _go.SetActive(false);
        }

        public void Destruir()
        {
            try { Aura?.Destruir(); } catch { }
            try { if (_go != null) Object.Destroy(_go); } catch { }
            // A mesh created in code is not destroyed with its GameObject, so it is destroyed
            // separately. The shared material is kept.
            try { if (_mesh != null) Object.Destroy(_mesh); } catch { }
        }

        // Desenha o braço. z = profundidade (zero = no plano do corpo).
        // Uma cor e uma sombra valem para todas as regiões.
        public void Desenhar(PerfilDoBraco p, in PoseDesenho d, float z, Color32 cor, Color32 sombra, float alfa, int camadaOrdenacao, int ordem)
        {
            Desenhar(p, d, z, CoresDoBraco.Iguais(cor, sombra), alfa, camadaOrdenacao, ordem);
        }

        public void Desenhar(PerfilDoBraco p, in PoseDesenho d, float z, in CoresDoBraco c, float alfa,
            int camadaOrdenacao, int ordem)
        {
            _malha.Montar(p, d);
            if (!Visivel) { Visivel = true; _go.SetActive(true); }

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            float[] xs = _malha.X, ys = _malha.Y;
            int n = xs.Length;
            var v3 = new Vector3();
            for (int i = 0; i < n; i++)
            {
                float x = xs[i], y = ys[i];
                v3.x = x; v3.y = y; _pontos[i] = v3;
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
            }

            // Cor por região da malha; só repinta quando a cor ou o alfa mudam.
            byte a = (byte)Mathf.Clamp(Mathf.RoundToInt(alfa * 255f), 0, 255);
            // Colours are rewritten on the first draw, after Luva, or when alpha or any region
            // colour changes.
            bool trocarCor = !_corPronta || a != _alfa || !_c.Igual(c);
            if (trocarCor)
            {
                _c = c; _alfa = a; _corPronta = true;
                var borda = c.Contorno; borda.a = a;
                var cor = c.Cor; cor.a = a;
                var sombra = c.Sombra; sombra.a = a;
                var manga = c.Manga; manga.a = a;
                var mangaSombra = c.MangaSombra; mangaSombra.a = a;
                // The back sleeve shadow comes from the sleeve colour through Manga.Escura with
                // 0.62, not from MangaSombra.
                var mangaSombraFundo = Manga.Escura(c.Manga, 0.62f); mangaSombraFundo.a = a;
                var pele = c.Mao; pele.a = a;
                var sombraPele = c.MaoSombra; sombraPele.a = a;
                var dedo = c.Dedo; dedo.a = a;
                var punho = c.PunhoDaLuva; punho.a = a;
                byte[] camada = _malha.Camada;
                for (int i = 0; i < n; i++)
                {
                    // Region codes come from MalhaDoBraco.Camada. Code 2 and any code not listed
                    // get the shadow colour.
                    switch (camada[i])
                    {
                        case 0: _cores[i] = borda; break;
                        case 1: _cores[i] = cor; break;
                        case 4: _cores[i] = mangaSombra; break;
                        case 3: _cores[i] = manga; break;
                        case 5: _cores[i] = mangaSombraFundo; break;
                        case 6: _cores[i] = pele; break;
                        case 8: _cores[i] = sombraPele; break;
                        case 7: _cores[i] = dedo; break;
                        case 9: _cores[i] = punho; break;
                        default: _cores[i] = sombra; break;
                    }
                }
            }

            // Vertices go every frame, before triangles, so that indices on the first upload after
            // Clear stay within range.
            _mesh.vertices = _pontos;
            if (trocarCor) _mesh.colors32 = _cores;
            if (!_triPronto)
            {
                // Triangles are copied into a native array only once per topology.
                var itens = new Il2CppStructArray<int>(_malha.Tri.Length);
                for (int i = 0; i < _malha.Tri.Length; i++) itens[i] = _malha.Tri[i];
                _mesh.triangles = itens;
                _triPronto = true;
            }
            // Caixa justa em volta dos pontos, com um tamanho mínimo.
            var centro = new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, 0f);
            // A floor of 0.01 keeps the bounds from collapsing when all points line up. The depth
            // is 1.
            var tamanho = new Vector3(Mathf.Max(0.01f, maxX - minX), Mathf.Max(0.01f, maxY - minY), 1f);
            _mesh.bounds = new Bounds(centro, tamanho);

            // Points are already in world x/y, so the object stays at the origin and only z moves.
            var posicao = new Vector3(0f, 0f, z);
            _tr.position = posicao;
            _mr.sortingLayerID = camadaOrdenacao;
            _mr.sortingOrder = ordem;
        }
    }

    // As cores de cada região de um braço.
    internal struct CoresDoBraco
    {
        public Color32 Cor;
        public Color32 Sombra;
        public Color32 Manga;
        public Color32 MangaSombra;
        public Color32 Mao;
        public Color32 MaoSombra;
        public Color32 Dedo;
        public Color32 PunhoDaLuva;
        public Color32 Contorno;

        // Uma cor e uma sombra para todas as regiões, com contorno preto.
        public static CoresDoBraco Iguais(Color32 cor, Color32 sombra)
        {
            // The contour is opaque black. Every alpha is later replaced by the draw alpha.
            return new CoresDoBraco
            {
                Cor = cor, Sombra = sombra,
                Manga = cor, MangaSombra = sombra,
                Mao = cor, MaoSombra = sombra,
                Dedo = cor, PunhoDaLuva = cor,
                Contorno = new Color32(0, 0, 0, 255)
            };
        }

        private static bool Mesma(Color32 a, Color32 b)
        {
            // All four channels are compared, alpha included.
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }

        public bool Igual(in CoresDoBraco o)
        {
            return Mesma(Cor, o.Cor) && Mesma(Sombra, o.Sombra) && Mesma(this.Manga, o.Manga)
                && Mesma(MangaSombra, o.MangaSombra) && Mesma(Mao, o.Mao) && Mesma(MaoSombra, o.MaoSombra)
                && Mesma(Dedo, o.Dedo) && Mesma(PunhoDaLuva, o.PunhoDaLuva) && Mesma(Contorno, o.Contorno);
        }
    }
}
