// O que o anfitrião de exemplo mostra e faz para o porão e o gigante do 001 (RaldeVel): no "mostrar", no pulso
// "RaldeVel", os resumos de diagnóstico que o próprio código tem (Porao com os parasitas, os corpos esquecidos e
// os ossos; a câmera do parasita; o gigante; a luta, as rachaduras, os ganchos e o balanço). Comando: mudar um
// ajuste do .cfg do 001 (o jogador editaria o arquivo, ou a tela de ajustes, e o valor fica salvo na pasta).
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using RaldeVel.Jogo;

namespace Anfitriao
{
    static class Comandos001Porao
    {
        [ModuleInitializer]
        internal static void Ligar()
        {
            Anfitriao.Detalhes.Add(c => c is PulsoBracos
                ? $"{Porao.Resumo()} | {CameraDoParasita.Resumo()} | {Gigante.Resumo()} | luta: alarmes={Luta.Alarmes} correndo={Luta.Correndo} impulsos={Luta.Impulsos} ganchos={Luta.Ganchos} resgates={Luta.Resgates} | {Rachaduras.Resumo()} | {Ganchos.Resumo()} | {Balanco.Resumo()}"
                : null);
            Anfitriao.Detalhes.Add(c => c is PlainDoor d ? (d.IsOpen ? "aberta" : "fechada") : null);
        }

        static bool Mudar<T>(ConfigFile f, string secao, string chave, string valor)
        {
            if (!f.TryGetEntry<T>(secao, chave, out var e)) return false;
            e.SetSerializedValue(valor);
            if (!string.Equals(e.GetSerializedValue(), valor, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"[{secao}] {chave} não aceita {valor}");
            return true;
        }

        [Comando("ajuste-001", "SECAO CHAVE VALOR: muda um ajuste do .cfg do 001 (ex.: Ambiente SoBracos false liga o porão e o gigante)")]
        static void Ajuste(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var f = Ajustes.SoBracos.Cfg.ConfigFile;
            if (!(Mudar<bool>(f, p[0], p[1], p[2]) || Mudar<float>(f, p[0], p[1], p[2]) || Mudar<int>(f, p[0], p[1], p[2])
                  || Mudar<string>(f, p[0], p[1], p[2])))
                throw new ArgumentException($"o 001 não tem o ajuste [{p[0]}] {p[1]}");
        }
    }
}
