// Stand-in do jogo (Assembly-CSharp) para a vista do 002: o analógico do teclado lendo WASD/setas, o
// passo do jogador local (a física anda o corpo pelo vetor do analógico do HUD, parando nas paredes da
// camada Ship) e a busca do alvo do botão USAR (o console da tarefa mais perto, ao alcance).
using System;
using UnityEngine;

public partial class KeyboardJoystick
{
    /// <summary>O jogo lê as teclas de andar a cada quadro e guarda a direção (normalizada) em del; depois trata o HUD.</summary>
    void Update()
    {
        var d = Vector2.zero;
        if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) d.x += 1f;
        if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) d.x -= 1f;
        if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) d.y += 1f;
        if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) d.y -= 1f;
        del = d.sqrMagnitude > 0f ? d.normalized : Vector2.zero;
        HandleHud();
    }
}

public partial class PlayerPhysics
{
    /// <summary>
    /// O passo do jogador local: a velocidade é o vetor do analógico do HUD vezes a velocidade do
    /// jogo; o corpo anda por ela e para (ou desliza num eixo) onde bateria numa parede da nave.
    /// </summary>
    void FixedUpdate()
    {
        var pc = myPlayer;
        if (pc == null || pc != PlayerControl.LocalPlayer) return;
        var hud = HudManager.Instance;
        Vector2 d = Vector2.zero;
        if (hud != null && hud.joystick != null)
            d = hud.joystick switch
            {
                KeyboardJoystick k => k.del,
                VirtualJoystick v => v.DeltaL,
                ScreenJoystick s => s.DeltaL,
                _ => Vector2.zero,
            };
        var corpo = body;
        Vector2 vel = pc.CanMove ? d * TrueSpeed : Vector2.zero;
        if (corpo != null) corpo.velocity = vel;
        if (vel.sqrMagnitude < 1e-8f) return;
        Vector2 de = transform.position, passo = vel * Time.fixedDeltaTime;
        float raio = pc.Collider != null ? pc.Collider.radius : 0.2234f;
        Vector2 pes = pc.Collider != null ? pc.Collider.offset : Vector2.zero;
        Vector2 ate = de + passo;
        if (Bate(ate + pes, raio, pc.Collider)) ate = !Bate(de + new Vector2(passo.x, 0f) + pes, raio, pc.Collider) ? de + new Vector2(passo.x, 0f)
                                 : !Bate(de + new Vector2(0f, passo.y) + pes, raio, pc.Collider) ? de + new Vector2(0f, passo.y) : de;
        if (corpo != null) corpo.velocity = (ate - de) / Time.fixedDeltaTime;
        transform.position = new Vector3(ate.x, ate.y, ate.y / 1000f);
    }

    static bool Bate(Vector2 p, float raio, Collider2D eu) => Physics2D.Encosta(p, raio, Constants.ShipOnlyMask, eu);
}

public partial class Console
{
    public float UsableDistance = 1f;
}

public partial class UseButton
{
    /// <summary>O botão mostra o que o jogador pode usar agora (ou nada).</summary>
    public void SetTarget(IUsable alvo) => currentTarget = alvo;
}

public partial class PlayerControl
{
    /// <summary>
    /// O jogador local procura, a cada passo, o console mais perto de uma tarefa sua ainda não feita,
    /// ao alcance dele, e o põe no botão USAR do HUD (e os alvos dos botões do impostor).
    /// </summary>
    void FixedUpdate()
    {
        if (this != LocalPlayer) return;
        var hud = HudManager.Instance;
        if (hud == null) return;
        var nave = ShipStatus.Instance;
        AlvosDoImpostor(hud, nave);
        if (hud.UseButton == null) return;
        Console melhor = null;
        float perto = float.MaxValue;
        if (nave != null && CanMove && Data != null && !Data.IsDead)
            foreach (var c in nave.AllConsoles)
            {
                if (c == null) continue;
                bool minha = false;
                foreach (var t in myTasks) if (t != null && !t.IsComplete && t.ValidConsole(c)) { minha = true; break; }
                if (!minha) continue;
                float dist = Vector2.Distance(GetTruePosition(), c.transform.position);
                if (dist <= c.UsableDistance && dist < perto) { perto = dist; melhor = c; }
            }
        hud.UseButton.SetTarget(melhor);
    }
}
