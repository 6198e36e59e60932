/*
 * Keeps an open security screen in step with the ship cameras, which can be moved. Each screen
 * view is shifted by how far its matched ship camera moved from a stored reference, keeping the
 * view's own depth. The multi-view screen and the single-camera planet screen are handled
 * separately.
 */
using UnityEngine;

namespace RaldeVel.Jogo;

internal static partial class CamerasDeSeguranca
{

    /// <summary>
    /// A tela de vigilância aberta acompanha as câmeras arrancadas: cada vista anda o quanto a câmera
    /// do jogo dela andou desde a referência. Cru deixa a tela como o jogo a põe.
    /// </summary>
    private static void AtualizarTela()
    {
        if (Cru) return;
        var m = Minigame.Instance;
        var ss = ShipStatus.Instance;
        if (m == null || ss == null) return;
        var todas = ss.AllCameras;
        var sm = m.TryCast<SurveillanceMinigame>();
        if (sm != null)
        {
            UnityEngine.Camera[] cams = sm.GetComponentsInChildren<UnityEngine.Camera>(true);
            // Matching is redone when a different screen opens or the view count changes. _vista
            // maps each view to an index in todas, and out-of-range indexes are skipped.
            if (_telaDe != sm.Pointer || _vista == null || _vista.Length != cams.Length) Casar(sm, cams, todas);
            for (int i = 0; i < cams.Length; i++)
            {
                int k = _vista[i];
                if (k < 0 || k >= todas.Length || todas[k] == null || cams[i] == null) continue;
                var d = todas[k].transform.position - _ref[i];
                var p = _base[i] + new Vector3(d.x, d.y, 0f);
                var t = cams[i].transform;
                // Writes only when off by more than 0.001 units (1e-6 squared), so
                // TelasAtualizadas counts real moves.
                if ((t.position - p).sqrMagnitude > 1e-6f) { t.position = p; TelasAtualizadas++; }
            }
            return;
        }
        var pl = m.TryCast<PlanetSurveillanceMinigame>();
        if (pl == null || pl.Camera == null) return;
        int c = pl.currentCamera;
        if (c < 0 || c >= todas.Length || todas[c] == null) return;
        // Base and reference are captured once per screen and selected camera, so switching
        // cameras resets them.
        if (_planetaDe != pl.Pointer || _planetaCam != c)
        {
            _planetaDe = pl.Pointer;
            _planetaCam = c;
            _planetaBase = pl.Camera.transform.position;
            _planetaRef = Referencia(todas[c], _planetaBase);
        }
        var dp = todas[c].transform.position - _planetaRef;
        var alvo = _planetaBase + new Vector3(dp.x, dp.y, 0f);
        if ((pl.Camera.transform.position - alvo).sqrMagnitude > 1e-6f) { pl.Camera.transform.position = alvo; TelasAtualizadas++; }
    }
}
