using System;
using System.Diagnostics;
using UnityEngine;

namespace JalveTro
{
    internal static partial class PrimeiraPessoa
    {
        // A camada que a nossa câmera desenha (posta por nós); outra coisa ali é outro mod mexendo.
        private static int _camadaPosta = -1;
        // Quanto esperar depois que a raiz do mapa aparece, para o jogo terminar de montá-lo.
        private const float EsperaDaRaiz = 0.25f;

        /// <summary>
        /// O quadro da primeira pessoa, depois do Update do jogo: acha o mapa e monta o mundo 3D
        /// quando ele muda, escolhe a camada e cria a câmera e a neblina, tira a máscara da câmera
        /// do jogo e roda o quadro; ou pausa, com o motivo. Mede o custo, publica o contrato do
        /// mundo e anda os avisos.
        /// </summary>
        public static void LateUpdate()
        {
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                Pulso();
            }
            finally
            {
                CustoMs = (Stopwatch.GetTimestamp() - t0) * 1000f / Stopwatch.Frequency;
                if (CustoMs > CustoPior) CustoPior = CustoMs;
                if (_perf.Length > 0 && CustoMs >= 30f) Plugin.Registro.LogInfo("[fp] quadro lento " + CustoMs.ToString("0", Ci) + " ms: " + _perf);
                ContratoMundo.Publicar(Ativo, _mundo != null ? _mundo.AlturaParede : 1.32f, DutoFP.Dentro);
                Aviso.Quadro();
            }
        }

        private static void Pulso()
        {
            // Saiu do mapa (menu, troca de cena): o mundo dele vai junto.
            if (_mundo != null && RaizDoMapa() == null)
            {
                _mundo.Destruir();
                _mundo = null;
                _raizPtr = IntPtr.Zero;
            }
            PlayerControl eu = PlayerControl.LocalPlayer;
            // Fora do Freeplay quem escolhe é a sala (Forcado); a escolha do jogador vale onde a tecla vale.
            bool quer = (Forcado || (LigadoPeloJogador && PodeTecla)) && !_desistiu;
            // A sala pede que o mundo fique pronto antes (fp_pre): monta e aquece sem ligar.
            bool preparar = !quer && !_desistiu && SalaBelrerenBr.PreCarregar;
            if (eu == null || (!quer && !preparar))
            {
                Desligar(eu == null ? "sem jogador" : _desistiu ? "outro mod apaga a câmera" : "desligada");
                return;
            }
            if (OficinaFP.EmUso && !OficinaFP.Ativo)
            {
                Desligar("mapa da oficina sem o 3D");
                return;
            }
            Transform raiz = RaizDoMapa();
            if (raiz == null)
            {
                Desligar("sem mapa");
                return;
            }
            Espaco.EscolherCamada();
            if (_mundo == null || _mundo.Obj == null || _raizPtr != raiz.Pointer)
            {
                if (_avisouRaiz != raiz.Pointer)
                {
                    _avisouRaiz = raiz.Pointer;
                    _raizDesde = Time.unscaledTime;
                    Plugin.Registro.LogInfo("[fp] mapa: " + raiz.name + (_ehLobby ? " (saguão)" : ""));
                }
                if (Time.unscaledTime - _raizDesde < EsperaDaRaiz)
                {
                    Desligar("montando o mapa");
                    return;
                }
                _mundo?.Destruir();
                _mundo = Mundo3D.Montar(raiz, _ehLobby);
                _raizPtr = raiz.Pointer;
                _aquecido = 0;
                ContratoMundo.VersaoDoMundo++;
                if (_mundo.Modelo == null && _avisoSemModelo != raiz.Pointer)
                {
                    _avisoSemModelo = raiz.Pointer;
                    Plugin.Registro.LogInfo("[fp] sem modelo 3D embutido para " + raiz.name + ": mapa montado das fotos do jogo");
                }
                if (Mapa2D && _avisou2D != raiz.Pointer)
                {
                    _avisou2D = raiz.Pointer;
                    Plugin.Registro.LogWarning("[fp] " + raiz.name + ": só " + _mundo.NParedes + " paredes; o mapa fica quase plano");
                }
            }

            if (_camGo == null)
            {
                _camGo = new GameObject("JalveTro_Camera") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(_camGo);
                _cam = _camGo.AddComponent<Camera>();
                _cam.orthographic = false;
                _cam.nearClipPlane = 0.02f;
                _cam.farClipPlane = 80f;
                _cam.clearFlags = CameraClearFlags.SolidColor;
                _cam.backgroundColor = Color.black;
                _cam.useOcclusionCulling = false;
                _cam.enabled = false;
                _camadaPosta = -1;
            }
            // Outro mod tirou a nossa camada da máscara: troca de camada (ou desiste).
            if (_camadaPosta == Espaco.Camada && (_cam.cullingMask & (1 << _camadaPosta)) == 0)
            {
                CamadaTomada();
                return;
            }
            if (_camadaPosta != Espaco.Camada)
            {
                _camadaPosta = Espaco.Camada;
                _cam.cullingMask = 1 << Espaco.Camada;
                _camGo.layer = Espaco.Camada;
            }
            Camera principal = _principal != null ? _principal : Camera.main;
            // Logo acima da câmera do jogo, abaixo da de interface.
            _cam.depth = (principal != null ? principal.depth : -1f) + 0.5f;

            if (_neblina == null)
            {
                _neblina = new Neblina();
                _neblina.Criar(null);
                EscuroDaSombra();
            }

            // Aquecimento: os bonecos 3D (2 por quadro) e os braços de um jogador por quadro.
            if (_bonecosAquecidos != _raizPtr && Bonecos.Aquecer()) _bonecosAquecidos = _raizPtr;
            if (_aquecido < PlayerControl.AllPlayerControls.Count)
            {
                PlayerControl pc = PlayerControl.AllPlayerControls[_aquecido++];
                if (pc != null) BracosFP.Aquecer(pc.PlayerId);
            }

            if (!quer)
            {
                Desligar("pré-carregado");
                return;
            }
            string motivo = PausaTeste ? "teste" : Pausa(eu);
            if (motivo != null)
            {
                Desligar(motivo);
                return;
            }
            if (!Ativo)
            {
                Ativo = true;
                PorQuePausou = "";
                Plugin.Registro.LogInfo("[fp] primeira pessoa ativa em " + raiz.name + " (camada " + Espaco.Camada + ")");
            }
            if (!_cam.enabled) _cam.enabled = true;
            TirarMascara();
            Quadro(eu);
        }

        /// <summary>
        /// Tira da câmera principal do jogo tudo o que ela desenha (o mapa 2D some; a interface,
        /// na câmera dela, fica), guardando a máscara do jogo para devolver. Se o jogo repõe uma
        /// máscara enquanto ela está tirada, essa passa a ser a guardada.
        /// </summary>
        private static void TirarMascara()
        {
            Camera principal = Camera.main;
            if (principal == null || principal == _cam) return;
            if (_mascaraTirada && _principal != principal) DevolverMascara();
            if (!_mascaraTirada)
            {
                _principal = principal;
                _mascaraJogo = principal.cullingMask;
                _mascaraTirada = true;
            }
            int agora = principal.cullingMask;
            if (agora != 0)
            {
                _mascaraJogo = agora;
                principal.cullingMask = 0;
            }
        }
    }
}
