// O que o anfitrião de exemplo faz a mais para os bonecos do 002: o jogo veste os jogadores (chapéu,
// roupa, visor e pet, com figuras em branco), pinta o corpo com as cores do jogador, toca os efeitos
// de papel, a metamorfose (com o rastro), a morte (com o corpo), a entrada e saída do duto e o
// escaneamento; dá tarefas e acende o contorno dos dutos. E publica no AppDomain o que outros
// add-ons publicariam: poses, voz, peças e bonecos da roleta, tremor.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos002Bonecos
    {
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string[] Args(string a) => a.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        static PlayerControl Jogador(string id)
            => PlayerControl.AllPlayerControls.FirstOrDefault(j => j.PlayerId == byte.Parse(id, CultureInfo.InvariantCulture))
               ?? throw new ArgumentException($"não há jogador {id}");

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Registrar()
        {
            Mundo.MontouJogador += Pintar;
            Mundo.MontouPartida += MaterialDosDutos;
            // O material das peças dos bonecos, efeitos, peças e contornos (fantasma, roupa, escudo...).
            Anfitriao.Detalhes.Add(c => c is MeshRenderer r && r.sharedMaterial != null && Nossos.Any(Motor.Laco.Caminho(c.gameObject).Contains)
                ? $"mat={r.sharedMaterial.name}{(r.enabled ? "" : " (desligado)")}" : null);
            Anfitriao.Detalhes.Add(c => c is Camera cam && cam.name == "JalveTro_Camera"
                ? string.Create(CultureInfo.InvariantCulture, $"rot={cam.transform.rotation.eulerAngles}") : null);
        }

        static readonly string[] Nossos = { "JalveTro_Bonecos", "JalveTro_Efeito", "JalveTro_Fumaca", "JalveTro_PecasDaRoleta", "Contorno_" };

        // As cores do jogo (corpo, sombra) por ColorId.
        static readonly Color32[,] Paleta =
        {
            { new(198, 17, 17, 255), new(122, 8, 56, 255) }, { new(19, 46, 210, 255), new(9, 21, 142, 255) },
            { new(17, 128, 45, 255), new(10, 77, 46, 255) }, { new(238, 84, 187, 255), new(172, 43, 174, 255) },
            { new(240, 125, 13, 255), new(180, 62, 21, 255) }, { new(246, 246, 87, 255), new(195, 136, 34, 255) },
            { new(63, 71, 78, 255), new(30, 31, 38, 255) }, { new(215, 225, 241, 255), new(132, 149, 192, 255) },
            { new(107, 47, 188, 255), new(59, 23, 124, 255) }, { new(113, 73, 30, 255), new(94, 38, 21, 255) },
            { new(56, 255, 221, 255), new(36, 169, 191, 255) }, { new(80, 240, 57, 255), new(21, 168, 66, 255) },
        };

        /// <summary>O material do jogador do jogo: as cores dele no corpo, nas costas e no visor.</summary>
        static Material MaterialDoJogador(int cor)
        {
            var m = new Material(Shader.Find("Sprites/Outline")) { name = "PlayerMaterial" };
            int i = Math.Abs(cor) % Paleta.GetLength(0);
            m.SetColor("_BodyColor", Paleta[i, 0]);
            m.SetColor("_BackColor", Paleta[i, 1]);
            m.SetColor("_VisorColor", new Color(0.58f, 0.79f, 0.86f));
            m.SetFloat("_Outline", 0f);
            m.SetColor("_OutlineColor", Color.clear);
            m.SetColor("_AddColor", Color.clear);
            return m;
        }

        static void Pintar(PlayerControl pc)
        {
            var corpo = pc.cosmetics.currentBodySprite.BodySprite;
            // O nome do jogo, em unidades do mundo (o padrão do texto seria o de uma tela).
            pc.cosmetics.nameText.fontSize = 2.5f;
            if (corpo.sharedMaterial == null || !corpo.sharedMaterial.HasProperty("_BodyColor"))
                corpo.sharedMaterial = MaterialDoJogador(pc.Data.DefaultOutfit.ColorId);
        }

        /// <summary>Os dutos do jogo desenham com o material de contorno (apagado).</summary>
        static void MaterialDosDutos()
        {
            var nave = ShipStatus.Instance;
            if (nave == null) return;
            foreach (var v in nave.AllVents)
                if (v.myRend != null && v.myRend.sharedMaterial == null)
                {
                    var m = new Material(Shader.Find("Sprites/Outline")) { name = "VentMaterial" };
                    m.SetFloat("_Outline", 0f);
                    m.SetColor("_OutlineColor", Color.clear);
                    m.SetColor("_AddColor", Color.clear);
                    v.myRend.sharedMaterial = m;
                }
        }

        /// <summary>Uma figura em branco (opaca) no lugar da arte que falta.</summary>
        static Sprite Figura(string nome, int largura, int altura)
        {
            var t = new Texture2D(largura, altura) { name = nome };
            t.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), largura * altura).ToArray());
            var s = Sprite.Create(t, new Rect(0, 0, largura, altura), new Vector2(0.5f, 0.5f), 100f);
            s.name = nome;
            return s;
        }

        static T Parte<T>(Transform pai, string nome) where T : Component
        {
            var t = pai.Find(nome);
            if (t != null) return t.GetComponent<T>();
            var go = new GameObject(nome);
            go.transform.SetParent(pai, false);
            return go.AddComponent<T>();
        }

        static SpriteRenderer Desenho(Transform pai, string nome, string id, int largura, int altura)
        {
            var r = Parte<SpriteRenderer>(pai, nome);
            r.sprite = id.Length > 0 ? Figura(id, largura, altura) : null;
            r.enabled = id.Length > 0;
            return r;
        }

        /// <summary>O jogo veste as camadas do jogador com a roupa: chapéu, roupa, visor e pet.</summary>
        static void Vestir(PlayerControl pc, NetworkedPlayerInfo.PlayerOutfit f)
        {
            var cos = pc.cosmetics;
            if (cos.hat == null) Parte<HatParent>(cos.transform, "Hat");
            cos.hat.FrontLayer = Desenho(cos.hat.transform, "Front", f.HatId, 60, 40);
            cos.hat.transform.localPosition = new Vector3(0, 0.45f, -0.01f);
            if (cos.skin == null) Parte<SkinLayer>(cos.transform, "Skin");
            cos.skin.layer = Desenho(cos.skin.transform, "Layer", f.SkinId, 70, 80);
            if (cos.visor == null) Parte<VisorLayer>(cos.transform, "Visor");
            cos.visor.Image = Desenho(cos.visor.transform, "Image", f.VisorId, 40, 30);
            cos.visor.transform.localPosition = new Vector3(0.1f, 0.15f, -0.01f);
            if (cos.CurrentPet != null) UnityEngine.Object.DestroyImmediate(cos.CurrentPet.gameObject);
            cos.CurrentPet = null;
            if (f.PetId.Length > 0)
            {
                var pet = new GameObject("Pet " + f.PetId).AddComponent<PetBehaviour>();
                pet.transform.SetParent(cos.transform, false);
                pet.transform.localPosition = new Vector3(-0.45f, -0.15f, 0);
                Desenho(pet.transform, "Desenho", f.PetId, 32, 32);
                cos.CurrentPet = pet;
            }
            cos.ColorId = f.ColorId;
            cos.currentBodySprite.BodySprite.sharedMaterial = MaterialDoJogador(f.ColorId);
            cos.nameText.text = f.PlayerName;
        }

        static string Id(string[] p, int i) => p.Length > i && p[i] != "-" ? p[i] : "";

        [Comando("roupa", "ID CHAPEU PELE VISOR PET: veste o jogador (- = nada; as figuras são em branco)")]
        static void Roupa(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var pc = Jogador(p[0]);
            var f = pc.Data.DefaultOutfit;
            f.HatId = Id(p, 1); f.SkinId = Id(p, 2); f.VisorId = Id(p, 3); f.PetId = Id(p, 4);
            if (pc.Metamorfose == null) Vestir(pc, f);
        }

        /// <summary>Toca uma animação de efeito de papel no jogador (o jogo a põe na lista dele).</summary>
        static RoleEffectAnimation Efeito(PlayerControl pc, RoleEffectAnimation.EffectType tipo, float segundos)
        {
            var go = new GameObject(tipo.ToString());
            go.transform.SetParent(pc.transform, false);
            var ra = go.AddComponent<RoleEffectAnimation>();
            ra.effectType = tipo;
            var desenho = new GameObject("Renderer");
            desenho.transform.SetParent(go.transform, false);
            desenho.transform.localPosition = new Vector3(0, 0.1f, -0.1f);
            ra.Renderer = desenho.AddComponent<SpriteRenderer>();
            ra.Renderer.sprite = Figura(tipo.ToString(), 90, 110);
            ra.Animator = go.AddComponent<PowerTools.SpriteAnim>();
            // In Unity, the length and isLooping of an AnimationClip are read-only and come from
            // the clip's keys and settings; the clip here is simply given a length in seconds and
            // a loop flag, and only ProtectLoop loops.
            ra.Animator.Clip = new AnimationClip { name = tipo.ToString(), length = segundos, isLooping = tipo == RoleEffectAnimation.EffectType.ProtectLoop };
            ra.Animator.Playing = true;
            pc.currentRoleAnimations.Add(ra);
            return ra;
        }

        [Comando("efeito", "ID TIPO [SEG] | ID -: toca o efeito de papel (ShapeshiftCloud, ProtectLoop, Vanish_Charge, Vanish, Reappear...), ou acaba os dele")]
        static void EfeitoCmd(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var pc = Jogador(p[0]);
            if (p[1] == "-")
            {
                // O jogo acaba os efeitos do jogador (o escudo que expira, por exemplo).
                foreach (var ra in pc.currentRoleAnimations.ToArray()) UnityEngine.Object.Destroy(ra.gameObject);
                pc.currentRoleAnimations.Clear();
                return;
            }
            Efeito(pc, Enum.Parse<RoleEffectAnimation.EffectType>(p[1], true), p.Length > 2 ? F(p[2]) : 1f);
        }

        [Comando("metamorfo", "A B: o jogador A vira B (- desfaz), com a nuvem e o rastro no chão")]
        static void Metamorfo(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var pc = Jogador(p[0]);
            var o = p[1] == "-" ? null : Jogador(p[1]).Data.DefaultOutfit;
            pc.Metamorfose = o == null ? null : new NetworkedPlayerInfo.PlayerOutfit
            {
                ColorId = o.ColorId, PlayerName = o.PlayerName, HatId = o.HatId, SkinId = o.SkinId,
                VisorId = o.VisorId, PetId = o.PetId, NamePlateId = o.NamePlateId,
            };
            Vestir(pc, pc.CurrentOutfit);
            Efeito(pc, RoleEffectAnimation.EffectType.ShapeshiftCloud, 1.2f);
            // O rastro da metamorfose fica no chão onde ele estava.
            var rastro = new GameObject("ShapeshifterEvidence").AddComponent<ShapeshifterEvidence>();
            rastro.transform.position = pc.transform.position + new Vector3(0, -0.3f, 0);
            Desenho(rastro.transform, "Gosma", "evidencia", 60, 30);
        }

        [Comando("matar", "A B: A mata B; B fica morto e deixa o corpo")]
        static void Matar(Anfitriao a, string arg)
        {
            var p = Args(arg);
            Jogador(p[0]);
            var vitima = Jogador(p[1]);
            vitima.Data.IsDead = true;
            var corpo = new GameObject("DeadBody").AddComponent<DeadBody>();
            corpo.ParentId = vitima.PlayerId;
            corpo.transform.position = vitima.transform.position;
            var r = Desenho(corpo.transform, "Sprite", "corpo", 80, 60);
            r.sharedMaterial = MaterialDoJogador(vitima.CurrentOutfit.ColorId);
        }

        /// <summary>As animações do jogador (o jogo tem uma por jogador; aqui, na primeira vez que servem).</summary>
        static PlayerAnimations Animacoes(PlayerControl pc)
        {
            var an = pc.MyPhysics.Animations;
            if (an == null) an = Parte<PlayerAnimations>(pc.transform, "Animations");
            // As de outra parte do anfitrião podem vir sem os clipes do duto.
            if (an.group.EnterVentAnim != null) return an;
            an.group.EnterVentAnim = new AnimationClip { name = "EnterVent", length = 0.8f };
            an.group.ExitVentAnim = new AnimationClip { name = "ExitVent", length = 0.8f };
            return an;
        }

        [Comando("caminhar", "ID X Y [VEL]: o jogador anda até o ponto, VEL por segundo (2,5 se não dado)")]
        static void Caminhar(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var pc = Jogador(p[0]);
            var c = pc.GetComponent<Caminhada>() ?? pc.gameObject.AddComponent<Caminhada>();
            c.Ate = new Vector2(F(p[1]), F(p[2]));
            c.Velocidade = p.Length > 3 ? F(p[3]) : pc.MyPhysics.Speed;
        }

        [Comando("animar-duto", "ID entra|sai: o jogador entra no duto (some no fim) ou sai dele, com a animação do jogo")]
        static void Duto(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var pc = Jogador(p[0]);
            var an = Animacoes(pc);
            bool entra = p[1] == "entra";
            if (!entra) pc.cosmetics.currentBodySprite.BodySprite.enabled = true;
            pc.inVent = entra;
            an.Animator.Clip = entra ? an.group.EnterVentAnim : an.group.ExitVentAnim;
            an.Animator.NormalizedTime = 0f;
            an.Animator.Playing = true;
        }

        [Comando("escanear", "ID sim|nao: o jogador no escâner da MedBay")]
        static void Escanear(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var an = Animacoes(Jogador(p[0]));
            var img = Desenho(an.transform, "Scanner", "escaner", 60, 20);
            img.enabled = p[1] == "sim";
            an.scannersImages = new[] { img };
        }

        [Comando("dar-tarefa", "ID SALA [feita]: dá ao jogador uma tarefa na sala (ou a conclui)")]
        static void Tarefa(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var pc = Jogador(p[0]);
            var sala = Enum.Parse<SystemTypes>(p[1], true);
            var t = pc.myTasks.FirstOrDefault(x => x.StartAt == sala);
            if (t == null)
            {
                t = Parte<PlayerTask>(pc.transform, "Tarefa " + sala);
                t.StartAt = sala;
                pc.myTasks.Add(t);
            }
            t.Completa = p.Length > 2 && p[2] == "feita";
        }

        [Comando("contorno-duto", "N [sim|nao]: o jogo acende (ou apaga) o contorno do duto N")]
        static void Contorno(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var v = ShipStatus.Instance.AllVents.First(x => x.Id == int.Parse(p[0], CultureInfo.InvariantCulture));
            bool liga = p.Length < 2 || p[1] == "sim";
            var m = v.myRend.sharedMaterial;
            m.SetFloat("_Outline", liga ? 1f : 0f);
            m.SetColor("_OutlineColor", liga ? Color.red : Color.clear);
            m.SetColor("_AddColor", liga ? Color.red : Color.clear);
        }

        // ------------------------------------------------ o que outros add-ons publicam no AppDomain

        static void Publicar(string chave, object valor) => AppDomain.CurrentDomain.SetData(chave, valor);

        [Comando("poses", "ID:POSE:PESO ...: publica as poses da roleta (belreren.poses); sem nada, limpa")]
        static void Poses(Anfitriao a, string arg)
            => Publicar("belreren.poses", arg.Length == 0 ? null : Args(arg));

        static readonly List<int> _voz = new();

        [Comando("voz", "ID ESTADO: publica o estado de voz do jogador (belreren.voz.estado; 1 voz, 2 mudo, 4 sem ouvir, 8 falando)")]
        static void Voz(Anfitriao a, string arg)
        {
            var p = Args(arg);
            int id = int.Parse(p[0], CultureInfo.InvariantCulture);
            while (_voz.Count <= id) _voz.Add(0);
            _voz[id] = int.Parse(p[1], CultureInfo.InvariantCulture);
            Publicar("belreren.voz.estado", _voz.ToArray());
        }

        [Comando("tremor", "X Y: publica o tremor da câmera (belreren.tremor); 0 0 para")]
        static void Tremor(Anfitriao a, string arg)
        {
            var p = Args(arg);
            Publicar("belreren.tremor", new[] { F(p[0]), F(p[1]) });
        }

        static readonly Dictionary<string, (SpriteRenderer r, bool deitada)> _pecas = new();

        [Comando("peca", "ID X Y [deitada] | ID -: publica uma peça da roleta no chão (belreren.pecas3d), ou a tira")]
        static void Peca(Anfitriao a, string arg)
        {
            var p = Args(arg);
            if (_pecas.TryGetValue(p[0], out var velha) && velha.r) UnityEngine.Object.DestroyImmediate(velha.r.gameObject);
            _pecas.Remove(p[0]);
            if (p[1] != "-")
            {
                var r = Desenho(new GameObject("Peca " + p[0]).transform, "Desenho", "peca_" + p[0], 50, 50);
                r.transform.parent.position = new Vector3(F(p[1]), F(p[2]), 0);
                _pecas[p[0]] = (r, p.Length > 3 && p[3] == "deitada");
            }
            // As de uma cena que já saiu não vêm mais.
            foreach (var k in _pecas.Where(kv => !kv.Value.r).Select(kv => kv.Key).ToList()) _pecas.Remove(k);
            Publicar("belreren.pecas3d", _pecas.Select(kv => (object)new object[] { kv.Key, kv.Value.r, kv.Value.deitada }).ToArray());
        }

        static readonly Dictionary<string, (SpriteRenderer r, string pose)> _bonecos = new();

        [Comando("boneco", "ID X Y [POSE] | ID -: publica um boneco da roleta (belreren.bonecos3d), ou o tira")]
        static void Boneco(Anfitriao a, string arg)
        {
            var p = Args(arg);
            if (_bonecos.TryGetValue(p[0], out var velho) && velho.r) UnityEngine.Object.DestroyImmediate(velho.r.gameObject);
            _bonecos.Remove(p[0]);
            if (p[1] != "-")
            {
                var r = Desenho(new GameObject("Boneco " + p[0]).transform, "Corpo", "boneco_" + p[0], 80, 100);
                r.transform.parent.position = new Vector3(F(p[1]), F(p[2]), 0);
                r.sharedMaterial = MaterialDoJogador(_bonecos.Count + 4);
                _bonecos[p[0]] = (r, p.Length > 3 ? p[3] : null);
            }
            foreach (var k in _bonecos.Where(kv => !kv.Value.r).Select(kv => kv.Key).ToList()) _bonecos.Remove(k);
            Publicar("belreren.bonecos3d", _bonecos.Select(kv => (object)new object[] { kv.Key, kv.Value.r, kv.Value.pose, Time.time }).ToArray());
        }
    }

    /// <summary>O jogador andando até um ponto: o jogo o move um pouco a cada quadro (o dos outros vem pela rede).</summary>
    sealed class Caminhada : MonoBehaviour
    {
        public Caminhada(IntPtr p) : base(p) { }
        public Vector2 Ate;
        public float Velocidade;

        void Update()
        {
            Vector2 de = transform.position, falta = Ate - de;
            float passo = Velocidade * Time.deltaTime;
            var agora = falta.magnitude <= passo ? Ate : de + falta.normalized * passo;
            transform.position = new Vector3(agora.x, agora.y, agora.y / 1000f);
            if (agora == Ate) Destroy(this);
        }
    }
}
