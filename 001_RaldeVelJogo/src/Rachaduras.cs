/*
 * Runs floor cracks during a fight. Each frame, Quadro lets the owning client spawn a crack near a
 * living non-impostor player; the crack widens and creaks for five seconds, then becomes a lasting
 * crater. Feet that come within RaioCratera of a crater start a fall that pulls the player in and
 * sinks them before Porao.Cair takes over. The static lists hold every crack and fall, and Limpar
 * resets them all when the fight ends.
 */
using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using UnityEngine;
namespace RaldeVel.Jogo { internal static class Rachaduras {
  /// <summary>
  /// IdBase offsets crack ids, and Max limits how many cracks the owner may spawn at once.
  /// </summary>
  public const int IdBase=100; public const int Max=12;
  private const float TempoRachando=5f, RaioCratera=0.55f;
  private static GameObject _raiz; private static float _proxRacha; private static int _seq;
  public static int Rachadas, Quebradas, Caidos;
  public static string Ultimo=""; private static readonly List<Racha> _lista=new List<Racha>();
  /// <summary>
  /// The fixed seed makes the spawn spots and intervals repeat from run to run.
  /// </summary>
  private static readonly List<Queda> _quedas=new List<Queda>(); private static readonly System.Random _rnd=new System.Random(1515);
  private enum Fase { Rachando, Cratera }
  private sealed class Racha { public int Id; public V2 Pos; public float T0; public Fase F;
    public GameObject Go; public SpriteRenderer Risco, Buraco; public float ProxRange; public float Giro; }
  private sealed class Queda { public BracosDoJogador B; public Racha R; public float T; }
  // === API de árbitro ===
  public static IEnumerable<(int id,V2 pos)> Crateras { get { foreach(var b in _lista) if(b.F==Fase.Cratera) yield return (b.Id,b.Pos); } }
  /// <summary>
  /// This checks only the id range, 100 through 159, not whether that crater exists; PosDe checks
  /// existence.
  /// </summary>
  public static bool EhCratera(int id){ return id>=IdBase && id<IdBase+60; }
  public static V2? PosDe(int id){ foreach(var b in _lista) if(b.Id==id && b.F==Fase.Cratera) return b.Pos; return null; }
  /// <summary>
  /// Sinking is reset before the lists are cleared so no player stays half sunk. _seq returns to
  /// zero so ids restart at IdBase, and each step is guarded so one failure doesn't skip the rest.
  /// </summary>
  public static void Limpar(){
    foreach(var q in _quedas){ try{ if(q.B!=null) q.B.Afundar=0f; }catch{} }
    _quedas.Clear(); _lista.Clear();
    try{ if(_raiz!=null) UnityEngine.Object.Destroy(_raiz); }catch{} _raiz=null; _seq=0;
    try{ Porao.TirarFurosDeCratera(); }catch{}
  }
  public static void Quadro(float dt,bool lutando,bool souDono){
    if(!lutando){ if(_raiz!=null||_lista.Count>0) Limpar(); return; }
    float t=Time.unscaledTime;
    // The first crack comes at least 7 s into the fight; later ones come every 9 to 14 s.
    if(_raiz==null){_raiz=new GameObject("RaldeVel_rachaduras"); _proxRacha=t+7f;}
    if(souDono && t>=_proxRacha && _lista.Count<Max){
      _proxRacha=t+9f+(float)_rnd.NextDouble()*5f;
      // The timer has already moved on, so if Escolher finds no spot the next try waits a full
      // interval.
      var p=Escolher(); if(p!=null){int id=IdBase+_seq; Nova(id,p.Value); Gigante.AvisarRacha(id,p.Value);}
    }
    foreach(var b in _lista){
      if(b.F!=Fase.Rachando) continue;
      // This is the elapsed fraction of five seconds, so 2.5 s in gives u=0.5.
      float u=M.Clamp01((t-b.T0)/TempoRachando);
      if(b.Risco!=null){
        float esc=0.25f+0.85f*M.Suave(u);                       // o risco aparece e abre
        // The sprite jitters only in the last second, when u is above 0.8.
        float tremor=u>0.8f ? 0.03f*(float)Math.Sin(t*60f) : 0f;
        b.Risco.transform.localScale=new Vector3(esc,esc,1f);
        b.Risco.transform.position=new Vector3(b.Pos.X+tremor, b.Pos.Y, b.Pos.Y/1000f+0.004f);
      }
      // The creak interval shrinks from 1.1 s to 0.5 s while volume and pitch rise.
      if(t>=b.ProxRange){ b.ProxRange=t+(1.1f-0.6f*u); Sons.Tocar(Som.Rangido,new Vector2(b.Pos.X,b.Pos.Y),0.4f+0.5f*u,0.45f+0.2f*u); }
      // Quebrar changes the phase but not the list, so the foreach stays valid.
      if(u>=1f) Quebrar(b);
    }
    Quedas(dt);
  }
  private static V2? Escolher(){
    var alvos=new List<V2>();
    try{ var l=PlayerControl.AllPlayerControls; var e=l.GetEnumerator();
      while(e.MoveNext()){ var pc=e.Current; if(pc==null||pc.Data==null||pc.Data.IsDead) continue;
        if(Gigante.Absorvido(pc.PlayerId)) continue; if(pc.Data.Role!=null&&pc.Data.Role.IsImpostor) continue;
        var q=pc.GetTruePosition(); var p=new V2(q.x,q.y);
        if(Porao.DentroDaSala(p)) continue; alvos.Add(p); } } catch {}
    if(alvos.Count==0) return null;
    // Each try picks a point 2.2 to 5.4 units from a random target. It is rejected if it overlaps
    // a wall, is blocked from the target, or lies within 3 of the giant's crater or another crack.
    for(int i=0;i<40;i++){
      V2 o=alvos[_rnd.Next(alvos.Count)];
      double ang=_rnd.NextDouble()*Math.PI*2.0; float r=2.2f+(float)_rnd.NextDouble()*3.2f;
      var c=o+new V2((float)Math.Cos(ang)*r,(float)Math.Sin(ang)*r);
      if(Interacoes.Paredes.Sobrepoe(c,0.75f)) continue;
      if(Interacoes.Paredes.Livre(o,c)<0.95f) continue;
      int ares=0; for(int d=0;d<8;d++){ float dg=d*(float)Math.PI/4f;
        if(Interacoes.Paredes.Livre(c,c+new V2((float)Math.Cos(dg),(float)Math.Sin(dg))*1.8f)>=0.95f) ares++; }
      // More than 5 of 8 rays clear for 1.8 units means open floor, and the first 30 tries reject
      // it.
      if(ares>5 && i<30) continue;
      bool perto=V2.Dist(c,Gigante.Cratera)<3f;
      foreach(var b in _lista) if(V2.Dist(b.Pos,c)<3f) perto=true;
      if(!perto) return c;
    }
    return null;
  }
  public static void Nova(int id,V2 pos){
    if(_raiz==null) _raiz=new GameObject("RaldeVel_rachaduras");
    // A repeated id is ignored, so a crack announced twice is built once.
    foreach(var b in _lista) if(b.Id==id) return;                 // já existe
    // _seq moves past received ids, so receiving 104 makes the next local id 105.
    _seq=Math.Max(_seq,id-IdBase+1);
    // The rotation comes from the id, so every client draws it the same way; id 101 gives
    // 4747%360=67.
    var r=new Racha{Id=id,Pos=pos,T0=Time.unscaledTime,F=Fase.Rachando,Giro=(id*47)%360};
    r.Go=new GameObject("racha"+id);
    r.Go.transform.SetParent(_raiz.transform,false);
    r.Risco=PoraoArte.Peca(r.Go.transform,"risco",PoraoArte.Rachadura(),new Vector3(pos.X,pos.Y,pos.Y/1000f+0.004f),0.25f,r.Giro);
    _lista.Add(r); Rachadas++;
    Ultimo="o chão rachou em "+pos.X.ToString("0.0")+","+pos.Y.ToString("0.0");
    Sons.Tocar(Som.Rangido,new Vector2(pos.X,pos.Y),0.8f,0.4f);
  }
  private static void Quebrar(Racha r){
    r.F=Fase.Cratera;
    if(r.Risco!=null) r.Risco.color=new Color(1f,1f,1f,0.55f);      // fraco, sugestivo diante da cratera persistente
    r.Buraco=PoraoArte.Peca(r.Go.transform,"cratera",PoraoArte.Cratera(),new Vector3(r.Pos.X,r.Pos.Y,r.Pos.Y/1000f+0.0035f),1f,0f);
    r.Buraco.transform.localScale=new Vector3(0.62f,0.5f,1f);
    Quebradas++;
    Ultimo="o chão quebrou: cratera "+r.Id;
    var v=new Vector2(r.Pos.X,r.Pos.Y);
    Sons.Tocar(Som.Bonk,v,1.1f,0.45f);
    Sons.Tocar(Som.Rangido,v,1f,0.35f);
    Sons.Tocar(Som.Clank,v,0.8f,0.5f);
    try{ Efeitos.Poeira(v,r.Pos.Y/1000f-0.003f,0,0); }catch{}
    // The camera shakes only when the local player is within 7 units.
    try{ var mine=Bracos.Local; if(mine!=null && V2.Dist(mine.Centro,r.Pos)<7f){
      var cam=Camera.main!=null?Camera.main.GetComponent<FollowerCamera>():null;
      if(cam!=null) cam.ShakeScreen(0.35f,0.18f);
    } }catch{}
    try{ Porao.NovoFuroDeCratera(r.Id,r.Pos); }catch{}
  }
  private static void Quedas(float dt){
    foreach(var b in Bracos.Todos){
      // Only players this client may move are checked, and each joins at most one fall.
      if(b==null||!b.Visivel||b.Afundar>0f||!Autoridade.PodeMover(b)) continue;  // a queda é minha: não legislo o que não governo
      bool cai=false; foreach(var q in _quedas) if(ReferenceEquals(q.B,b)) cai=true;
      if(cai) continue;
      try{ if(b.Pc==null||b.Pc.Data==null||b.Pc.Data.IsDead||Gigante.Absorvido(b.Pc.PlayerId)||Porao.Contem(b))continue; }catch{continue;}
      V2 pes=b.Pes();
      foreach(var r in _lista){ if(r.F!=Fase.Cratera) continue; if(V2.Dist(pes,r.Pos)>RaioCratera) continue;
        _quedas.Add(new Queda{B=b,R=r}); Sons.Tocar(Som.Assobio,new Vector2(r.Pos.X,r.Pos.Y),1f,1f);
        Ultimo="o "+b.Pc.PlayerId+" caiu na cratera "+r.Id; break; }
    }
    // This loop walks backwards so RemoveAt doesn't skip entries.
    for(int i=_quedas.Count-1;i>=0;i--){
      var q=_quedas[i]; var b=q.B;
      if(b==null||b.Destruido||!b.Visivel){if(b!=null)b.Afundar=0f;_quedas.RemoveAt(i);continue;}
      q.T+=dt;
      // This closes min(1, 10·dt) of the gap to the center each frame, so dt=0.05 moves half of
      // it.
      Interacoes.Deslocar(b,(q.R.Pos-b.Pes())*Math.Min(1f,dt*10f));
      // Sinking reaches 1 at 0.55 s, and at 0.6 s it resets and Porao.Cair decides if there is a
      // basement.
      b.Afundar=Math.Min(1f,q.T/0.55f);
      if(q.T>=0.6f){ b.Afundar=0f; _quedas.RemoveAt(i); Caidos++;
        bool furo=false; try{ furo=Porao.Cair(b,q.R.Id); }catch{}
        Ultimo="o "+b.Pc.PlayerId+(furo?" caiu no porão pela cratera ":" caiu na cratera (sem porão) ")+q.R.Id;
      }
    }
  }
  /// <summary>
  /// This counts current phases from the list, while Quebradas is a running total.
  /// </summary>
  public static string Resumo(){ int rachando=0,crateras=0; foreach(var b in _lista) if(b.F==Fase.Rachando) rachando++; else crateras++;
    return "rachaduras: rachando="+rachando+" crateras="+crateras+" caidos="+Caidos+" | "+Ultimo; }
  private static string ResumoVelho(){ return "rachaduras: crateras="+Quebradas+" caidos="+Caidos+" | "+Ultimo; }
}}
