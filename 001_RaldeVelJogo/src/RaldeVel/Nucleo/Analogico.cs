using System;

namespace RaldeVel.Nucleo
{
    /// Um disco de toque: o dedo que o segura, a direção pedida e o toque curto.
    public sealed class Analogico
    {
        /// Fração do raio que o dedo anda antes de virar arrasto e parar de contar
        /// como toque. Sem margem, qualquer tremida vira arrasto.
        public float LimiarArrasto = 0.18f;

        /// Quanto tempo o dedo pode ficar pousado até o soltar deixar de contar como toque.
        public float TempoToque = 0.28f;

        public int Dedo { get; private set; } = -1;
        public V2  Centro;
        public V2  Direcao { get; private set; }

        /// Onde o dedo caiu.
        private V2 _inicio;
        private float _t0;

        public float Raio;
        public bool  Arrastando { get; private set; }
        public float Opacidade = 1f;

        /// Quanto do joystick aparece, de 0.35 (parado) a 1 (em uso). Não é Opacidade.
        public float Brilho = 1f;
        private float _usadoEm = -1f;

        public bool Ativo => Dedo >= 0;

        /// Dedo soltou sem ter virado arrasto, dentro do TempoToque.
        private bool _toque;
        /// Lê e zera.
        public bool PegarToque() { bool t = _toque; _toque = false; return t; }

        /// O brilho alvo é binário: 1 enquanto o analógico está em uso e por 3s depois, e 0.35 fora disso.
        public void AtualizarBrilho(float agora, float dt)
        {
            // Until the first use, and while a finger holds the stick, the timestamp follows the
            // current time, so dimming starts only 3 s after release.
            if (_usadoEm < 0f || Ativo) _usadoEm = agora;    // sem uso ainda, fica aceso
            float alvo = (agora - _usadoEm > 3f) ? 0.35f : 1f;
            // It brightens by up to 8 per second and dims by 1.6, so going from 0.35 to 1 takes
            // about 0.08 s and fading back takes about 0.4 s.
            Brilho += M.Clamp(alvo - Brilho, -dt * 1.6f, dt * 8f);
        }

        /// <summary>
        /// The touch area is 1.35 times the drawn radius.
        /// </summary>
        public bool Contem(V2 p) => (p - Centro).Len <= Raio * 1.35f;

        public bool Tocar(int dedo, V2 p, float agora)
        {
            // A stick that is already held ignores every other finger.
            if (Ativo || !Contem(p)) return false;
            Dedo = dedo; _inicio = p; _t0 = agora; Arrastando = false; Direcao = V2.Zero;
            return true;
        }

        public void Mover(int dedo, V2 p)
        {
            if (dedo != Dedo) return;
            // The threshold is measured from the touch-down point, not the centre. Once dragging,
            // the stick stays dragging until release.
            if (!Arrastando && (p - _inicio).Len > LimiarArrasto * Raio) Arrastando = true;
            // Direction is measured from the centre and capped at length 1. The Max stops a zero
            // radius from dividing by zero.
            Direcao = Arrastando ? ((p - Centro) / Math.Max(1f, Raio)).Limita(1f) : V2.Zero;
        }

        public void Soltar(int dedo, float agora)
        {
            if (dedo != Dedo) return;
            // Confere o prazo, porque o Mover pode ter sido o último update antes do
            // lift, e o lift pode ter acontecido muito depois da pegada.
            if (!Arrastando && agora - _t0 <= TempoToque) _toque = true;
            Dedo = -1; Arrastando = false; Direcao = V2.Zero;
        }

        /// <summary>
        /// Unlike Soltar, this also drops a tap that has not been read yet.
        /// </summary>
        public void Cancelar() { Dedo = -1; Arrastando = false; Direcao = V2.Zero; _toque = false; }
    }

    /// Onde cada disco fica e com que tamanho.
    public static class LayoutDosAnalogicos
    {
        public static void Calcular(float largura, float altura,
                                    float seguraDir, float seguraBaixo, float tamanho, V2 desloc,
                                    out V2 cE, out V2 cD, out V2 cA, out float rLado, out float rMeio,
                                    bool canhoto = false)
        {
            float base_ = Math.Min(largura, altura);
            // Example: 1920x1080 at size 1 gives min(108, 108.48) = 108.
            rLado = Math.Min(base_ * 0.1f, largura * 0.0565f) * M.Clamp(tamanho, 0.6f, 1.8f);
            rMeio = rLado * 1.12f;
            float baixo = Math.Max(seguraBaixo + altura * 0.30f + rLado * 1.1f, altura * 0.60f);
            // The cap is applied after the floor, so the cap wins when the two conflict.
            baixo           = Math.Min(baixo, altura * 0.88f - rLado);

            // Os laterais ficam na mesma altura, perto das bordas.
            cE = new V2(rLado * 1.6f, baixo) + desloc;
            cD = new V2(Math.Min(largura - seguraDir - rLado * 1.6f, largura * 0.79f), baixo) + desloc;

            // Margem de 1.35r, o raio do hitbox (Contem), não do visual.
            cA = new V2(largura * 0.5f, seguraBaixo + rMeio * 1.35f) + desloc;

            // Canhoto: troca os laterais.
            if (canhoto) { var t0 = cE; cE = cD; cD = t0; }
        }
    }
}
