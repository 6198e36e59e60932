using HarmonyLib;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace GarroTo.Servidor
{
    internal static partial class ImagemDoEspiao { internal const int Lado = 128; }
}
