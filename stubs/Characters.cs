/*
 * Stand-in for the game's characters: creatures and players with health, the last hit taken and
 * death, the local player with its inventory and on-screen messages (written to the console), and
 * the minimap with its pins. The game can't be had here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class HitData
{
    private readonly Character m_attacker;
    public float m_damage;

    public HitData(Character attacker, float damage)
    {
        m_attacker = attacker;
        m_damage = damage;
    }

    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public string m_name = string.Empty;
    public bool m_boss;
    public float m_health = 100f;
    private HitData m_lastHit;
    private bool m_dead;

    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;

    public void Damage(HitData hit)
    {
        if (m_dead)
            return;
        m_lastHit = hit;
        m_health -= hit.m_damage;
        if (m_health <= 0f)
            OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        Console.WriteLine(m_name + " died.");
    }
}

public sealed class Player : Character
{
    public static Player m_localPlayer;
    private readonly Inventory m_inventory = new Inventory(8, 4);

    public string GetPlayerName() => m_name;

    public Inventory GetInventory() => m_inventory;

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine($"[{type}] {msg}");
    }
}

public static class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

public sealed class Minimap
{
    public static Minimap instance;
    private readonly List<PinData> m_pins = new List<PinData>();

    public Minimap()
    {
        instance = this;
    }

    public sealed class PinData
    {
        public string m_name;
        public Vector3 m_pos;
    }

    public PinData AddPin(Vector3 pos, string name)
    {
        var pin = new PinData { m_name = name, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    /// <summary>Removes every pin with that name; true when there was one.</summary>
    public bool RemovePin(string name) => m_pins.RemoveAll(pin => pin.m_name == name) > 0;
}
