using System;
using UnityEngine;

namespace GarroTo.Servidor;

internal sealed partial class EspectroAtravessa
{
    /// <summary>
    /// Cada quadro: partida nova esquece a anterior; na regiao do servidor dono, com chave,
    /// pergunta a api; morto e com o modo ligado, desliga o collider e poe a coleira no chao
    /// do mapa; ao deixar de atravessar, aparece de volta no chao.
    /// </summary>
    private void Quadro(float agora)
    {
        ShipStatus? nave = ShipStatus.Instance;
        IntPtr estaNave = nave != null ? nave.Pointer : IntPtr.Zero;
        if (estaNave != _nave)
        {
            // Outra partida (ou nenhuma): o que valia na anterior nao vale mais.
            Religar();
            Esquecer();
            _nave = estaNave;
            _ligada = false;
            _tentativas = 0;
            _proxPergunta = 0f;
            _avisouAtravessa = false;
        }
        AmongUsClient? cliente = AmongUsClient.Instance;
        PlayerControl? eu = PlayerControl.LocalPlayer;
        if (nave == null || cliente == null || eu == null || eu.Data == null)
        {
            Religar();
            return;
        }

        Perguntar(agora);

        Rigidbody2D? corpo = eu.MyPhysics != null ? eu.MyPhysics.body : null;
        // Na reuniao e na ejecao o proprio jogo poe cada um no lugar: para de atravessar sem mexer.
        bool naReuniao = MeetingHud.Instance != null || ExileController.Instance != null;
        bool vale = _ligada && eu.Data.IsDead && !naReuniao && NaRegiao(agora);
        if (!vale)
        {
            if (_atravessando && corpo != null && _gradeDaColeira != null)
            {
                Aparecendo(eu, corpo, _gradeDaColeira, corpo.position, !naReuniao);
            }
            else
            {
                Religar();
            }
            _atravessando = false;
            _aparecendo = false;
            return;
        }

        int mapa = MapaDaPartida(cliente);
        Grade.Pedir(mapa);
        Grade? grade = Grade.Do(mapa);
        Collider2D? colisor = eu.Collider;
        if (colisor != null && colisor.enabled)
        {
            colisor.enabled = false;
            _desligado = colisor;
        }
        _gradeDaColeira = grade;
        _corpoDaColeira = corpo;
        _bonecoDaColeira = eu.transform;
        _aparecendo = false;
        if (!_atravessando && !_avisouAtravessa)
        {
            _avisouAtravessa = true;
            Plugin.Registro.LogInfo("[espectro] atravessando paredes" + (grade == null ? " (sem grade deste mapa: sem coleira)" : ""));
        }
        _atravessando = true;
    }

    /// <summary>
    /// A resposta da api, ja na thread da Unity. Vale so para a partida em que saiu.
    /// </summary>
    private void Resposta(int codigo, bool? ligada, string usada, nint daPartida)
    {
        _perguntando = false;
        SalaApi.Recusada(codigo, usada);
        if (daPartida != _nave)
        {
            return;
        }
        if (ligada is null)
        {
            if (_erros++ < 5) Plugin.Registro.LogWarning("[espectro] a api nao respondeu a sala (" + codigo + ")");
            return;
        }
        if (ligada.Value != _ligada)
        {
            Plugin.Registro.LogInfo("[espectro] modo atravessar " + (ligada.Value ? "ligado" : "desligado") + " nesta sala");
        }
        _ligada = ligada.Value;
        // Uma resposta certa vale a partida inteira: nao pergunta mais.
        _tentativas = 3;
    }
}
