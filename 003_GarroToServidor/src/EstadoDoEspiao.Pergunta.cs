using System;
using System.Text.Json;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>
/// A parte que pergunta: a cada partida (nave nova) zera e volta a perguntar a api quem e o
/// Espiao, no ritmo que o servidor pede; responde a analise.
/// </summary>
internal static partial class EstadoDoEspiao
{
    /// <summary>O Espiao vale agora: o servidor disse que sou, numa partida online da regiao.</summary>
    internal static bool Ativo => Sou == true && _nave != 0 && !_parou && Online();

    /// <summary>Chamado a cada quadro (pelo painel do Espiao).</summary>
    internal static void Tique(float agora)
    {
        ShipStatus? nave = ShipStatus.Instance;
        nint esta = nave != null ? nave.Pointer : 0;
        if (esta != _nave)
        {
            // Partida nova: o que o servidor disse da anterior nao vale para esta.
            Zerar();
            _ultimoCorpo = null;
            _nave = esta;
            _naveEm = agora;
        }
        if (_nave == 0 || _parou || !Online()) return;
        if (_esperando)
        {
            // Resposta que nao veio em Esquecida segundos: da por perdida e pergunta de novo.
            if (agora - _pediuEm < Esquecida) return;
            _esperando = false;
        }
        // Depois de NaoEDesta segundos ouvindo "nao e o Espiao", esta partida nao tem Espiao aqui.
        if (Sou == false && agora - _naveEm > NaoEDesta) { _parou = true; return; }
        bool pressa = agora < _pressaAte;
        if (agora < _prox && !pressa) return;
        _esperando = true;
        _pediuEm = agora;
        _perguntas++;
        nint daNave = _nave;
        FonteDoEspiao.Pedir((codigo, corpo) =>
        {
            _esperando = false;
            if (daNave != _nave) return;
            // O mesmo corpo de antes nao muda nada.
            if (codigo == 200 && corpo != null && corpo != _ultimoCorpo)
            {
                _ultimoCorpo = corpo;
                Ler(corpo);
            }
            float espera = Sou == null ? Descobrir : _proximaEmSeg;
            if (Time.unscaledTime < _pressaAte) espera = Math.Min(espera, ComPressa);
            _prox = Time.unscaledTime + espera;
        });
    }

    /// <summary>
    /// A resposta da analise: num 200 o corpo e a leitura nova; num 409, o motivo.
    /// Devolve o motivo (ou null).
    /// </summary>
    internal static string? Respondeu(nint nave, int codigo, string? corpo)
    {
        if (nave != _nave) return null;
        if (codigo == 200)
        {
            // A analise volta com o estado novo: vale como uma pergunta respondida.
            if (!string.IsNullOrEmpty(corpo)) { _ultimoCorpo = corpo; Ler(corpo!); }
            _prox = 0f;
            return null;
        }
        if (codigo != 409 || string.IsNullOrEmpty(corpo)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(corpo!);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("motivo", out JsonElement m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
