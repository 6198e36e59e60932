// O que o anfitrião de exemplo mostra e faz para o porão e o gigante do 001 (RaldeVel): no "mostrar", no pulso
// "RaldeVel", os resumos de diagnóstico que o próprio código tem (Porao com os parasitas, os corpos esquecidos e
// os ossos; a câmera do parasita; o gigante; a luta, as rachaduras, os ganchos e o balanço).
using System.Runtime.CompilerServices;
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
        }
    }
}
