// O laço de quadros do stand-in: guarda a cena, chama as mensagens dos componentes (Awake, OnEnable,
// Start, FixedUpdate, Update, rotinas, LateUpdate, OnDisable, OnDestroy) e destrói no fim do quadro.
// Quem dirige os quadros é o anfitrião de exemplo (ou um teste).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Motor
{
    public static class Laco
    {
        static readonly List<GameObject> _objetos = new();
        static readonly HashSet<Component> _acordados = new(), _iniciados = new();
        static readonly List<Object> _paraDestruir = new();
        static readonly List<Coroutine> _rotinas = new();
        static readonly Dictionary<(Type, string), MethodInfo> _metodos = new();

        /// <summary>Onde vão as exceções das mensagens (o anfitrião imprime; a Unity só registra e segue).</summary>
        public static Action<string> AoErrar = m => System.Console.Error.WriteLine(m);
        public static int Erros { get; private set; }

        internal static void Registrar(GameObject g) => _objetos.Add(g);

        /// <summary>Os objetos vivos, raízes e filhos.</summary>
        public static IEnumerable<GameObject> Objetos() => _objetos.Where(g => !g._destruido).ToArray();

        /// <summary>Objetos e componentes vivos (só os ativos, se pedido).</summary>
        public static IEnumerable<Object> Todos(bool soAtivos)
        {
            foreach (var g in Objetos())
            {
                if (soAtivos && !g.activeInHierarchy) continue;
                yield return g;
                foreach (var c in g._componentes.ToArray()) if (!c._destruido) yield return c;
            }
        }

        public static string Caminho(GameObject g)
        {
            var partes = new List<string>();
            for (var t = g.transform; t != null; t = t.parent) partes.Insert(0, t.name);
            return string.Join("/", partes);
        }

        /// <summary>Um quadro: a física fixa, Update, rotinas, LateUpdate e as destruições pendentes.</summary>
        public static void Quadro()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            var vivos = Comportamentos();
            foreach (var b in vivos) if (_iniciados.Add(b)) Mandar(b, "Start");
            foreach (var b in vivos) if (Ligado(b)) Mandar(b, "FixedUpdate");
            foreach (var b in vivos) if (Ligado(b)) Mandar(b, "Update");
            AndarRotinas();
            foreach (var b in vivos) if (Ligado(b)) Mandar(b, "LateUpdate");
            foreach (var o in _paraDestruir.ToArray()) DestruirJa(o);
            _paraDestruir.Clear();
            Entrada.FimDoQuadro();
        }

        public static void Quadros(int n) { for (int i = 0; i < n; i++) Quadro(); }

        static List<MonoBehaviour> Comportamentos()
            => _objetos.Where(g => !g._destruido && g.activeInHierarchy)
                       .SelectMany(g => g._componentes.OfType<MonoBehaviour>())
                       .Where(b => !b._destruido && b.enabled).ToList();

        static bool Ligado(Behaviour b) => !b._destruido && b.isActiveAndEnabled;

        /// <summary>Chama a mensagem se o tipo a tiver (pública ou não, dele ou de uma base).</summary>
        public static void Mandar(Component c, string mensagem)
        {
            var m = Metodo(c.GetType(), mensagem);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                Erros++;
                AoErrar($"[motor] {c.GetType().Name}.{mensagem}: {e.InnerException}");
            }
        }

        static MethodInfo Metodo(Type t, string nome)
        {
            if (_metodos.TryGetValue((t, nome), out var m)) return m;
            for (var b = t; b != null && b != typeof(MonoBehaviour) && m == null; b = b.BaseType)
                m = b.GetMethod(nome, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _metodos[(t, nome)] = m;
        }

        internal static void Nasceu(Component c)
        {
            if (c is not Behaviour b || !c.gameObject.activeInHierarchy) return;
            if (_acordados.Add(c)) Mandar(c, "Awake");
            if (b.enabled && !b._destruido) Mandar(c, "OnEnable");
        }

        internal static void MudouAtivo(GameObject g, bool ativo)
        {
            foreach (var c in g._componentes.ToArray())
            {
                if (c is not Behaviour b || c._destruido) continue;
                if (ativo) { if (_acordados.Add(c)) Mandar(c, "Awake"); if (b.enabled) Mandar(c, "OnEnable"); }
                else if (b.enabled) { Mandar(c, "OnDisable"); PararTodas(c as MonoBehaviour); }
            }
            foreach (var f in g.transform._filhos.ToArray())
                if (f.gameObject._ativo) MudouAtivo(f.gameObject, ativo);
        }

        internal static void MudouLigado(Behaviour b)
        {
            if (b._go == null || !b._go.activeInHierarchy) return;
            if (b.enabled) { if (_acordados.Add(b)) Mandar(b, "Awake"); Mandar(b, "OnEnable"); }
            else Mandar(b, "OnDisable");
        }

        internal static void Destruir(Object o) { if (!_paraDestruir.Contains(o)) _paraDestruir.Add(o); }

        internal static void DestruirJa(Object o)
        {
            if (o._destruido) return;
            if (o is GameObject g)
            {
                foreach (var f in g.transform._filhos.ToArray()) DestruirJa(f.gameObject);
                foreach (var c in g._componentes.ToArray()) Desligar(c);
                g._destruido = true;
                g.transform.SetParent(null, false);
                _objetos.Remove(g);
            }
            else if (o is Component c && c is not Transform)
            {
                Desligar(c);
                c._go?._componentes.Remove(c);
            }
            else o._destruido = true;
        }

        static void Desligar(Component c)
        {
            if (c is Behaviour b && b.isActiveAndEnabled) Mandar(c, "OnDisable");
            if (c is Behaviour && _acordados.Contains(c)) Mandar(c, "OnDestroy");
            PararTodas(c as MonoBehaviour);
            c._destruido = true;
            _acordados.Remove(c); _iniciados.Remove(c);
        }

        /// <summary>Troca de cena: some tudo o que não foi marcado com DontDestroyOnLoad (um modelo fora de cena fica).</summary>
        public static void TrocarDeCena()
        {
            foreach (var g in Objetos().Where(g => g.transform.parent == null && !g._fica && !g.ForaDeCena).ToArray()) DestruirJa(g);
        }

        // Rotinas: yield null espera um quadro, WaitForSeconds espera o tempo, uma rotina dentro de
        // outra roda até o fim antes de a de fora seguir.
        internal static Coroutine Comecar(MonoBehaviour dono, IEnumerator rotina)
        {
            var c = new Coroutine { Dono = dono, Rotina = rotina };
            _rotinas.Add(c);
            Passo(c);
            return c;
        }

        internal static void Parar(Coroutine c) { if (c != null) { c.Acabou = true; _rotinas.Remove(c); } }
        internal static void PararTodas(MonoBehaviour dono)
        {
            if (dono == null) return;
            foreach (var c in _rotinas.Where(r => r.Dono == dono).ToArray()) Parar(c);
        }

        static void AndarRotinas()
        {
            foreach (var c in _rotinas.ToArray())
                if (!c.Acabou && Time.time >= c.Ate && !c.Dono._destruido && c.Dono.isActiveAndEnabled) Passo(c);
        }

        static readonly Dictionary<Coroutine, Stack<IEnumerator>> _pilhas = new();

        static void Passo(Coroutine c)
        {
            if (!_pilhas.TryGetValue(c, out var pilha)) _pilhas[c] = pilha = new Stack<IEnumerator>(new[] { c.Rotina });
            while (pilha.Count > 0)
            {
                bool seguiu;
                try { seguiu = pilha.Peek().MoveNext(); }
                catch (Exception e) { Erros++; AoErrar($"[motor] rotina de {c.Dono.GetType().Name}: {e}"); seguiu = false; pilha.Clear(); }
                if (!seguiu) { pilha.Pop(); continue; }
                switch (pilha.Peek().Current)
                {
                    case WaitForSeconds w: c.Ate = Time.time + w.Segundos; return;
                    case IEnumerator dentro: pilha.Push(dentro); continue;
                    default: c.Ate = 0; return;
                }
            }
            c.Acabou = true; _rotinas.Remove(c); _pilhas.Remove(c);
        }
    }
}
