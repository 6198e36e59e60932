// Stand-in do carregador (BepInEx.Unity.IL2CPP.Utils): StartCoroutine de IEnumerator do .NET num MonoBehaviour.
using System.Collections;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static partial class MonoBehaviourExtensions
    {
        public static Coroutine StartCoroutine(this MonoBehaviour self, IEnumerator rotina) => self.StartCoroutine(rotina);
    }
}
