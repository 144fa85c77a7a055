// Stand-in for the game's assembly (assembly_valheim): the members that the plug-in uses and what a host needs
// to play them. It prints one line for each thing a player would see; the game itself is not rebuilt.
using System;
using UnityEngine;

public class ZNet
{
    /// <summary>Set while in a world.</summary>
    public static ZNet instance;
}

public class HitData
{
    public float m_damage;

    public float GetTotalDamage() => m_damage;
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class Character : MonoBehaviour
{
    private bool _dead;

    public bool IsDead() => _dead;

    public virtual void Message(MessageHud.MessageType type, string msg)
    {
    }

    /// <summary>The character takes a hit.</summary>
    public void Damage(HitData hit) => OnDamaged(hit);

    /// <summary>The character dies, with no hit.</summary>
    public void Die() => _dead = true;

    protected virtual void OnDamaged(HitData hit)
    {
    }
}

public class Humanoid : Character
{
    public virtual bool StartAttack(Character target, bool secondaryAttack) => !IsDead();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public override void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"HUD: {msg}");

    protected override void OnDamaged(HitData hit) => Console.WriteLine($"Hit: {hit.GetTotalDamage()} damage");
}

public class Menu : MonoBehaviour
{
    public bool HasQuit { get; private set; }

    public void Show() => Console.WriteLine("Menu shown");

    public void Hide() => Console.WriteLine("Menu hidden");

    /// <summary>Leaves the world for the main menu.</summary>
    public void OnLogoutYes()
    {
        Player.m_localPlayer = null;
        ZNet.instance = null;
        Console.WriteLine("Logged out");
    }

    public void OnQuitYes()
    {
        HasQuit = true;
        Console.WriteLine("Quit");
    }
}
