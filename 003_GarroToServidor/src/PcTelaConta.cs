using System;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>
/// A tela "Chave da conta" do PC: a chave é gerada no site (cricribr.com.br, Minha conta) e
/// copiada; aqui o jogador toca em COLAR, a chave da área de transferência é conferida, passa a
/// valer e fica guardada neste PC (PcCofre).
/// </summary>
internal sealed class PcTelaConta
{
    private static PcTelaConta? _instancia;
    private GameObject? _janela;
    private TMPro.TextMeshPro? _texto;

    internal static PcTelaConta? Instancia => _instancia ??= new PcTelaConta();

    private const string Pedido = "Gere a chave em cricribr.com.br (Minha conta), copie e toque em COLAR.";

    /// <summary>Abre a tela por fora (janela da conta, aba da sala).</summary>
    internal void AbrirDeFora()
    {
        if (_janela != null) UnityEngine.Object.Destroy(_janela);
        GameObject? janela = null;
        janela = AmigosBelrerenBr.NovoPopup("BelreRenBrContaPopup", "COLAR", Colar,
            "FECHAR", () => { if (janela != null) UnityEngine.Object.Destroy(janela); _janela = null; },
            out var texto);
        if (janela == null)
        {
            // Sem o pop-up do jogo não há tela: a chave pode vir direto da área de transferência.
            Colar();
            return;
        }
        _janela = janela;
        _texto = texto;
        texto.text = (SalaApi.TemChave ? "Este PC já tem uma chave. " : "") + Pedido;
        janela.SetActive(true);
    }

    private void Colar()
    {
        string chave;
        try { chave = (GUIUtility.systemCopyBuffer ?? "").Trim(); }
        catch { chave = ""; }
        string resposta;
        if (!SalaApi.ChaveValida(chave)) resposta = "Isso não é uma chave da conta. " + Pedido;
        else
        {
            SalaApi.TrocarChave(chave);
            resposta = PcCofre.Salvar(chave) ? "Chave guardada neste PC." : "A chave vale agora, mas não ficou guardada neste PC.";
        }
        Plugin.Registro.LogInfo("[conta] " + resposta);
        if (_texto != null) _texto.text = resposta;
    }
}
