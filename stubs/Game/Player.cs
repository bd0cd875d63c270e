// Stand-in for the game's characters and the local player: status effects (SEMan), the bag, what
// the player knows, custom data, the Forsaken power, messages on screen (MessageHud) and the text
// input dialog the player's keys check (TextInput).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    protected SEMan m_seman = new SEMan();
    protected bool m_dead;

    public SEMan GetSEMan() => m_seman;
    public bool IsDead() => m_dead;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showAlways = false) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) =>
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
}

public class Player : Character
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public string m_guardianPower = "";
    public float m_guardianPowerCooldown;
    internal long m_playerID;
    internal Inventory m_inventory = new Inventory(8, 4);
    internal HashSet<string> m_knownMaterial = new HashSet<string>();
    internal HashSet<string> m_knownRecipes = new HashSet<string>();

    public Inventory GetInventory() => m_inventory;
    public long GetPlayerID() => m_playerID;
    public string GetGuardianPowerName() => m_guardianPower;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;
    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);
    public bool IsRecipeKnown(string sharedName) => m_knownRecipes.Contains(sharedName);

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showAlways = false) =>
        MessageHud.instance?.ShowMessage(type, msg, amount, icon);

    public void EquipItem(ItemDrop.ItemData item) => item.m_equipped = m_inventory.ContainsItem(item);
    public void UnequipItem(ItemDrop.ItemData item) => item.m_equipped = false;

    // An item held becomes known, and with it every recipe whose materials are all known.
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (!m_knownMaterial.Add(item.m_shared.m_name) || ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item != null && recipe.m_resources.All(r => r.m_resItem != null && IsMaterialKnown(r.m_resItem.m_itemData.m_shared.m_name)))
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => m_dead = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_dead = true;
        m_seman.RemoveAllStatusEffects();
    }

    private void Update()
    {
        if (m_dead) return;
        m_seman.Update(Time.deltaTime);
        m_guardianPowerCooldown = Math.Max(0f, m_guardianPowerCooldown - Time.deltaTime);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList()) AddKnownItem(item);
        // The map key, unless a text input has the keyboard.
        if (Input.GetKeyDown(KeyCode.M) && !TextInput.IsVisible() && Minimap.instance != null)
            Minimap.instance.SetMapMode(Minimap.instance.m_mode == Minimap.MapMode.Large ? Minimap.MapMode.Small : Minimap.MapMode.Large);
        Minimap.instance?.Explore(transform.position, 100f);
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    // A copy of the effect starts on the character; one already on it starts over with resetTime.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect on = GetStatusEffect(statusEffect.NameHash());
        if (on != null)
        {
            if (resetTime) on.m_time = 0f;
            return on;
        }
        StatusEffect copy = UnityEngine.Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.m_time = 0f;
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;
    public void RemoveAllStatusEffects() => m_statusEffects.Clear();

    internal void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(s => s.m_ttl > 0f && s.m_time >= s.m_ttl);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public string m_category = "";
    internal float m_time;

    /// <summary>
    /// Recomputed on each call from the object's name as 23, then times 31 plus each character,
    /// while the game uses its own stable string hash of the name.
    /// </summary>
    public int NameHash()
    {
        int hash = 23;
        foreach (char c in name) hash = hash * 31 + c;
        return hash;
    }

    public float GetRemaningTime() => m_ttl - m_time;
}

public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_raiseSkill = Skills.SkillType.None;
    public float m_raiseSkillModifier;
}

public class HitData
{
    public enum DamageType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    // What has been shown, oldest first.
    public readonly List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string words = Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_shown.Add((type == MessageType.Center ? "" : "(corner) ") + words + (amount > 1 ? " x" + amount : ""));
    }
}

// The game's text dialog (signs, chat): shown while its object is active; nothing here opens it.
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.gameObject.activeSelf;
}

public static class ZInput
{
    // Where the mouse points on the screen.
    public static Vector3 pointerPosition;
}
