/*
 * Holds one room rule: a config entry and its bit, registered in the rule list when built, whose
 * value comes from that list.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RaldeVel.Jogo;

internal sealed class RegraDoMundo
{
    public readonly ConfigEntry<bool> Cfg;
    public readonly int Bit;
    public bool DesligaComSoBracos;
    public string IdDaSala;
    public RegraDoMundo(ConfigEntry<bool> cfg, int bit, string idDaSala = null)
    { Cfg = cfg; Bit = bit; IdDaSala = idDaSala; RegrasDaSala.Registrar(this); }
    public bool Value => RegrasDaSala.Valer(this);
}
