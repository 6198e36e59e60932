// O que o anfitrião de exemplo mostra a mais para o 002 (primeira pessoa): o estado de cada câmera
// no "mostrar" (ligada, o que desenha, a projeção), pra ver a câmera 3D ligar e a do jogo perder a
// máscara.
using System.Globalization;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos002
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Registrar()
        {
            Anfitriao.Detalhes.Add(c => c is Camera cam
                ? string.Create(CultureInfo.InvariantCulture,
                    $"{(cam.enabled ? "ligada" : "desligada")} máscara={cam.cullingMask:X} {(cam.orthographic ? $"orto={cam.orthographicSize:0.##}" : $"fov={cam.fieldOfView:0.#}")} prof={cam.depth:0.##}")
                : null);
        }
    }
}
