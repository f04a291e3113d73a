// Stand-in for the game's own assembly (global namespace, as in the game): the types the plug-ins
// use, doing their plain work, plus the world and frame loop that the game's start would run. One
// peer, no networking, rendering or physics; values are held and the obvious thing happens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }
public static class Utils { public static string GetPrefabName(GameObject gameObject) => gameObject.name.Split('(')[0].Trim(); }
/// <summary>
/// Localize returns the text unchanged in this stub, whereas the game replaces $-tokens with
/// translated strings.
/// </summary>
public sealed class Localization { public static Localization instance; public string Localize(string text) => text; }
public static class MessageHud { public enum MessageType { Center } }
public sealed class EffectList { }
public sealed class StaticTarget : MonoBehaviour { }
public sealed class HitData { public float m_damage; public float GetTotalDamage() => m_damage; }
public sealed class Recipe { public ItemDrop m_item; public string m_craftingStation; public (string Item, int Amount)[] m_resources; }

/// <summary>A save buffer: values read back in the order they were written.</summary>
public sealed class ZPackage
{
    readonly List<object> m_values = new();
    int m_read;
    internal void Write(object value) => m_values.Add(value);
    internal T Read<T>() => (T)m_values[m_read++];
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public static readonly ZDOID None = default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() * 31 + (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

/// <summary>One object's shared state: values by string key or by its hash, and the owning peer.</summary>
public sealed class ZDO
{
    readonly Dictionary<int, object> m_values = new();
    long m_owner;
    public ZDOID m_uid;
    public string m_prefab;
    /// <summary>
    /// This is the stub's own string hash, so its values do not match the game's stable string hash
    /// for the same key.
    /// </summary>
    public static int Hash(string key) { unchecked { int hash = 5381; foreach (char c in key) hash = hash * 33 + c; return hash; } }
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public void Set(string name, ZDOID id) => m_values[Hash(name)] = id;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public ZDOID GetZDOID(string name) => Get(Hash(name), ZDOID.None);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0) => Get(hash, defaultValue);
    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var value) && value is T typed ? typed : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_follow = ZDO.Hash("follow"), s_attachJointHash = ZDO.Hash("attachJoint"), s_tamed = ZDO.Hash("tamed"),
        s_haveSaddle = ZDO.Hash("HaveSaddle"), s_huntPlayer = ZDO.Hash("huntplayer"), s_despawnInDay = ZDO.Hash("DespawnInDay"),
        s_eventCreature = ZDO.Hash("EventCreature"), s_tameTimeLeft = ZDO.Hash("TameTimeLeft"), s_fedUntil = ZDO.Hash("FedUntil");
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    internal readonly Dictionary<ZDOID, ZDO> m_objects = new();
    uint m_nextId;
    /// <summary>The only peer: this machine.</summary>
    public static long GetSessionID() => 1;
    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
    internal ZDO CreateNewZDO(string prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(GetSessionID(), ++m_nextId), m_prefab = prefab };
        zdo.SetOwner(GetSessionID());
        return m_objects[zdo.m_uid] = zdo;
    }
}

/// <summary>Links an instance to its ZDO; RPCs go straight to their handler, with this peer as the sender.</summary>
public sealed class ZNetView : MonoBehaviour
{
    readonly Dictionary<string, Delegate> m_functions = new();
    internal ZDO m_zdo;
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID();
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZDOMan.GetSessionID(), method, parameters);
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out var f)) f.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray());
    }
    /// <summary>Destroying an instance removes its ZDO too, as ZNetScene.Destroy does.</summary>
    void OnDestroy()
    {
        if (m_zdo == null) return;
        ZNetScene.instance.m_instances.Remove(m_zdo.m_uid);
        ZDOMan.instance.m_objects.Remove(m_zdo.m_uid);
    }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly Dictionary<string, GameObject> m_prefabs = new();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new();
    public GameObject GetPrefab(string name) => m_prefabs.TryGetValue(name, out var prefab) ? prefab : null;
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var view) && view ? view.gameObject : null;
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    internal static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();
    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);

    public sealed class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Shield }
        public sealed class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public int m_maxStackSize = 1;
            public float m_blockStaminaModifier;
            public Attack m_attack = new();
            internal SharedData Clone() { var copy = (SharedData)MemberwiseClone(); copy.m_attack = m_attack.Clone(); return copy; }
        }
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_shared = m_shared.Clone(); return copy; }
        internal bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow;
    }
}

public sealed class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new();
    readonly int m_width, m_height;
    public Action m_onChanged;
    public Inventory(int width, int height) { m_width = width; m_height = height; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    /// <summary>Adds one of the prefab's item in the first free slot, row by row; null when the grid is full.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab)
    {
        // Every call takes a new slot and m_maxStackSize is never checked, whereas the game first
        // tops up a matching stack that still has room.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                {
                    var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_gridPos = new Vector2i(x, y);
                    m_inventory.Add(item);
                    Changed(true, false);
                    return item;
                }
        return null;
    }
    public bool RemoveItem(ItemDrop.ItemData item) { bool removed = m_inventory.Remove(item); Changed(true, false); return removed; }
    void Changed(bool save, bool refresh) => m_onChanged?.Invoke();
}

/// <summary>Skill levels and XP: XP is added scaled by the factor, and every 10 × (level + 1) XP makes a level, up to 100.</summary>
public sealed class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Dodge, Ride }
    public sealed class SkillDef { public SkillType m_skill; public float m_increaseStep = 1; }
    public sealed class Skill { public SkillDef m_info; public float m_level, m_accumulator; }
    public List<SkillDef> m_skills = Enum.GetValues(typeof(SkillType)).Cast<SkillType>().Skip(1).Select(t => new SkillDef { m_skill = t }).ToList();
    readonly Dictionary<SkillType, Skill> m_skillData = new();

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
    SkillDef GetSkillDef(SkillType type) => m_skills.FirstOrDefault(d => d.m_skill == type);
    Skill GetSkill(SkillType type) { if (!m_skillData.TryGetValue(type, out var skill)) m_skillData[type] = skill = new Skill { m_info = GetSkillDef(type) }; return skill; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1)
    {
        var def = GetSkillDef(skillType);
        if (def == null) return;
        var skill = GetSkill(skillType);
        skill.m_accumulator += def.m_increaseStep * factor;
        while (skill.m_level < 100 && skill.m_accumulator >= 10 * (skill.m_level + 1)) { skill.m_accumulator -= 10 * (skill.m_level + 1); skill.m_level++; }
        if (skill.m_level >= 100) skill.m_accumulator = 0;
    }
    internal void Save(ZPackage pkg) => pkg.Write(m_skillData.Values.Select(s => (s.m_info.m_skill, s.m_level, s.m_accumulator)).ToArray());
    internal void Load(ZPackage pkg) { m_skillData.Clear(); foreach (var (type, level, xp) in pkg.Read<(SkillType, float, float)[]>()) { var s = GetSkill(type); s.m_level = level; s.m_accumulator = xp; } }
}

/// <summary>An attack with the weapon's reach: a melee or area attack hits every other living character within m_attackRange + m_attackRayWidth.</summary>
public sealed class Attack
{
    public enum AttackType { Horizontal, Area, Projectile }
    public AttackType m_attackType;
    public float m_attackRange = 1.5f, m_attackRayWidth = .3f, m_damage = 10;
    Humanoid m_character;
    ItemDrop.ItemData m_weapon;
    internal Attack Clone() => (Attack)MemberwiseClone();
    internal void Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character; m_weapon = weapon;
        // A Projectile attack does nothing here, while in the game it launches a projectile.
        if (m_attackType == AttackType.Area) DoAreaAttack();
        else if (m_attackType == AttackType.Horizontal) DoMeleeAttack();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void DoMeleeAttack() => Hit();
    [MethodImpl(MethodImplOptions.NoInlining)] void DoAreaAttack() => Hit();
    void Hit()
    {
        // Targets are picked by distance alone, whatever way the attacker faces, with none of the
        // physics casts the game's attacks use.
        foreach (var target in Character.s_characters.ToArray())
            if (target != m_character && !target.IsDead() && Vector3.Distance(target.transform.position, m_character.transform.position) <= m_attackRange + m_attackRayWidth)
                target.Damage(new HitData { m_damage = m_damage });
    }
}

public class Character : MonoBehaviour
{
    internal static readonly List<Character> s_characters = new();
    public string m_name = "";
    public bool m_flying, m_boss, m_teleporting;
    public float m_health = 100;
    /// <summary>The last centre message shown to this character.</summary>
    public string m_lastMessage;
    protected ZNetView m_nview;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); s_characters.Add(this); }
    void OnDestroy() => s_characters.Remove(this);
    public bool IsDead() => m_health <= 0;
    public bool IsTeleporting() => m_teleporting;
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool IsFlying() => m_flying;
    public bool IsTamed() => m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    public float GetHeight() => GetComponent<CapsuleCollider>()?.height ?? 2;
    public float GetRadius() => GetComponent<CapsuleCollider>()?.radius ?? .5f;
    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;
    public long GetOwner() => m_nview.GetZDO().GetOwner();
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { if (type == MessageHud.MessageType.Center) m_lastMessage = msg; }
    /// <summary>
    /// Raw damage is subtracted with no resistances or blocking, and health may drop below zero,
    /// whereas the game applies those modifiers.
    /// </summary>
    public virtual void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new(8, 4);
    /// <summary>The attack in progress; set only while StartAttack runs it.</summary>
    public Attack m_currentAttack;
    public Inventory GetInventory() => m_inventory;
    public bool InAttack() => m_currentAttack != null;
    public ItemDrop.ItemData GetCurrentWeapon() => m_inventory.GetAllItems().FirstOrDefault(i => i.m_equipped && i.IsWeapon());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!m_inventory.ContainsItem(item)) return false;
        var current = GetCurrentWeapon();
        if (item.IsWeapon() && current != null) current.m_equipped = false;
        return item.m_equipped = true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { if (item != null) item.m_equipped = false; }

    /// <summary>Eats a consumable from the inventory (the player's own when none is given).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && inventory.ContainsItem(item)) inventory.RemoveItem(item);
    }

    /// <summary>Refused when dead, already attacking or with no weapon; otherwise the weapon's attack runs at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (IsDead() || InAttack() || weapon == null) return false;
        m_currentAttack = weapon.m_shared.m_attack;
        try { m_currentAttack.Start(this, weapon); }
        finally { m_currentAttack = null; }
        return true;
    }
}

public interface IDoodadController { void OnUseStop(Player player); }

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    static long s_nextID = 1000;
    public Dictionary<string, string> m_customData = new();
    public long m_playerID;
    /// <summary>What the player looks at, as the driver sets it.</summary>
    public GameObject m_hovering;
    Skills m_skills;
    IDoodadController m_doodadController;

    protected override void Awake() { base.Awake(); m_skills = GetComponent<Skills>(); if (m_playerID == 0) m_playerID = ++s_nextID; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_name;
    public Skills GetSkills() => m_skills;
    public GameObject GetHoverObject() => m_hovering;
    public IDoodadController GetDoodadController() => m_doodadController;
    public bool IsAttached() => m_doodadController != null;
    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;
    public void StopDoodadControl() { var controller = m_doodadController; m_doodadController = null; controller?.OnUseStop(this); }
    [MethodImpl(MethodImplOptions.NoInlining)] bool TakeInput() => !GUIManager.IsInputBlocked;

    public override void Damage(HitData hit) { base.Damage(hit); OnDamaged(hit); }
    [MethodImpl(MethodImplOptions.NoInlining)] void OnDamaged(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentBlockStaminaModifier() => m_inventory.GetAllItems().Where(i => i.m_equipped).Sum(i => i.m_shared.m_blockStaminaModifier);

    /// <summary>Writes the character: its id, custom data and skills.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg) { pkg.Write(m_playerID); pkg.Write(new Dictionary<string, string>(m_customData)); m_skills.Save(pkg); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) { m_playerID = pkg.Read<long>(); m_customData = new Dictionary<string, string>(pkg.Read<Dictionary<string, string>>()); m_skills.Load(pkg); }
}

public class BaseAI : MonoBehaviour
{
    public bool m_randomFly, m_avoidLand, m_huntPlayer, m_despawnInDay, m_eventCreature, m_moving;
    public float m_viewRange = 30, m_speed = 4;
    public Vector3 m_patrolPoint;
    Tameable m_tamable;
    GameObject m_follow;
    protected ZNetView m_nview;
    protected Character m_character;
    internal Tameable Tamable => m_tamable;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); m_tamable = GetComponent<Tameable>();
        var zdo = m_nview.GetZDO();
        m_huntPlayer = zdo.GetBool(ZDOVars.s_huntPlayer, m_huntPlayer); m_despawnInDay = zdo.GetBool(ZDOVars.s_despawnInDay, m_despawnInDay); m_eventCreature = zdo.GetBool(ZDOVars.s_eventCreature, m_eventCreature);
    }
    public void SetHuntPlayer(bool hunt) => m_nview.GetZDO().Set(ZDOVars.s_huntPlayer, m_huntPlayer = hunt);
    public void SetDespawnInDay(bool despawn) => m_nview.GetZDO().Set(ZDOVars.s_despawnInDay, m_despawnInDay = despawn);
    public void SetEventCreature(bool eventCreature) => m_nview.GetZDO().Set(ZDOVars.s_eventCreature, m_eventCreature = eventCreature);
    public void ResetPatrolPoint() => m_patrolPoint = transform.position;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;
    public void StopMoving() => m_moving = false;
    /// <summary>Walks toward the follow target while it is over 3 m away.</summary>
    protected void Follow()
    {
        m_moving = m_follow && Vector3.Distance(m_follow.transform.position, transform.position) > 3;
        // The AI moves in a straight line with no pathfinding or collision, stepping at most
        // m_speed × dt and never past the target, so 4 × 0.02 gives 0.08 m per frame, whereas the
        // game's AI follows a path.
        if (m_moving) { var to = m_follow.transform.position - transform.position; transform.position += to * Mathf.Min(1, m_speed * Time.deltaTime / to.magnitude); }
    }
}

public sealed class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new();
    public float m_consumeSearchRange = 5;
    internal Action<ItemDrop> m_onConsumedItem;
    Character m_targetCreature;
#pragma warning disable CS0169 // read and cleared by the plug-in through reflection
    StaticTarget m_targetStatic;
#pragma warning restore CS0169
    public Character GetTargetCreature() => m_targetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)] void Start() => ResetPatrolPoint();
    [MethodImpl(MethodImplOptions.NoInlining)] public void MakeTame() { m_character.SetTamed(true); m_targetCreature = null; }
    void Update() { UpdateTarget(); Follow(); Consume(); }

    /// <summary>Targets the nearest living enemy in view: wild creatures hunt players and tames, tames hunt wild creatures.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateTarget()
    {
        bool tame = m_character.IsTamed();
        m_targetCreature = Character.s_characters
            .Where(c => c != m_character && !c.IsDead() && (c.IsPlayer() || c.IsTamed()) != tame && Vector3.Distance(c.transform.position, transform.position) <= m_viewRange)
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
    }

    /// <summary>A hungry tameable eats a food of its diet lying within the search range.</summary>
    void Consume()
    {
        if (!Tamable || !Tamable.IsHungry()) return;
        // The food is eaten from anywhere within range without walking to it, whereas the game's
        // AI moves to the item first.
        var food = ItemDrop.s_instances.FirstOrDefault(d => d && m_consumeItems.Any(f => f && f.gameObject == d.m_itemData.m_dropPrefab) && Vector3.Distance(d.transform.position, transform.position) <= m_consumeSearchRange);
        if (!food) return;
        Object.Destroy(food.gameObject);
        m_onConsumedItem?.Invoke(food);
    }
}

/// <summary>Taming: fed by its diet, a creature counts down m_tamingTime while fed, then is tamed through MonsterAI.MakeTame.</summary>
public sealed class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800, m_fedDuration = 600;
    public EffectList m_tamedEffect, m_sootheEffect, m_petEffect;
    public bool m_commandable, m_dropSaddleOnDeath = true;
    public Sadle m_saddle;
    Character m_character;
    MonsterAI m_monsterAI;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI) m_monsterAI.m_onConsumedItem += _ => m_nview.GetZDO().Set(ZDOVars.s_fedUntil, Time.time + m_fedDuration);
    }
    void Update()
    {
        if (m_character.IsTamed() || IsHungry()) return;
        float left = m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - Time.deltaTime;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0) Tame();
    }
    public bool IsHungry() => Time.time >= m_nview.GetZDO().GetFloat(ZDOVars.s_fedUntil);
    public void Tame() { if (!m_character.IsTamed()) m_monsterAI.MakeTame(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_character.m_name + (m_character.IsTamed() ? " ( Tame )" : IsHungry() ? " ( Hungry )" : " ( Fed )");
    public string GetHoverName() => m_character.m_name;
    public bool HaveRider() => m_saddle && m_saddle.HaveValidUser();
    public bool HaveSaddle() => m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddle);
    /// <summary>Takes the saddle off the animal: its seat goes away and the saddle flag is cleared.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool DropSaddle(Vector3 userPoint)
    {
        if (!m_saddle || !m_saddle.gameObject.activeSelf) return false;
        m_saddle.gameObject.SetActive(false);
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddle, false);
        return true;
    }
}

/// <summary>A seat on a tamed animal: Interact mounts a player within range, and the ride ends when UpdateRiding returns false.</summary>
public sealed class Sadle : MonoBehaviour, IDoodadController
{
    public Transform m_attachPoint;
    public string m_hoverText = "", m_attachAnimation = "";
    public float m_maxUseRange = 10;
    public Vector3 m_detachOffset;
    public Sprite m_mountIcon;
    Player m_user;
    Tameable m_tambable;

    void Awake() => m_tambable = GetComponentInParent<Tameable>();
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character is not Player player || m_user || Vector3.Distance(player.transform.position, m_attachPoint.position) > m_maxUseRange) return false;
        m_user = player;
        player.StartDoodadControl(this);
        return true;
    }
    public bool HaveValidUser() => m_user && !m_user.IsDead() && m_user.GetDoodadController() == (IDoodadController)this;
    /// <summary>False where the ride ends: rider gone, dead or out of range, or no saddle item on the animal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool UpdateRiding(float dt) => HaveValidUser() && Vector3.Distance(m_user.transform.position, m_attachPoint.position) <= m_maxUseRange && m_tambable && m_tambable.HaveSaddle();
    void Update()
    {
        if (!m_user) { m_user = null; return; }
        if (!UpdateRiding(Time.deltaTime)) { if (m_user.GetDoodadController() == (IDoodadController)this) m_user.StopDoodadControl(); else m_user = null; }
        else m_user.transform.position = m_attachPoint.position;
    }
    public void OnUseStop(Player player) { m_user = null; player.transform.position = m_attachPoint.position + transform.rotation * m_detachOffset; }
}

/// <summary>A cart: a user attaches by its shafts (m_attachPoint) through a joint, and the rope runs over the attached object.</summary>
public sealed class Vagon : MonoBehaviour
{
    public Transform m_attachPoint, m_lineAttachPoints0, m_lineAttachPoints1;
    public float m_spring = 5000, m_springDamping = 1000, m_detachDistance = 2;
    ConfigurableJoint m_attachJoin;
    GameObject m_attachedObject;
    LineRenderer m_lineRenderer;

    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() => m_lineRenderer = GetComponent<LineRenderer>();
    [MethodImpl(MethodImplOptions.NoInlining)] public bool InUse() => m_attachJoin;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() => "Cart\n[E] Use";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_attachedObject == character.gameObject) { Detach(); return true; }
        if (InUse() || !CanAttach(character.gameObject)) return false;
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.connectedBody = character.GetComponent<Rigidbody>();
        m_attachedObject = character.gameObject;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] bool CanAttach(GameObject go) => go && Vector3.Distance(go.transform.position, m_attachPoint.position) <= m_detachDistance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Detach()
    {
        if (m_attachJoin) Destroy(m_attachJoin);
        m_attachJoin = null; m_attachedObject = null;
    }
    void FixedUpdate() { if (m_attachJoin && !(m_attachJoin.connectedBody && CanAttach(m_attachJoin.connectedBody.gameObject))) Detach(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        m_lineRenderer.enabled = m_attachedObject;
        if (!m_attachedObject) return;
        m_lineRenderer.SetPosition(0, m_lineAttachPoints0.position);
        m_lineRenderer.SetPosition(1, m_attachedObject.transform.position);
        m_lineRenderer.SetPosition(2, m_lineAttachPoints1.position);
    }
}

public sealed class WearNTear : MonoBehaviour
{
    public float m_health = 400;
    /// <summary>
    /// Health may go below zero and the piece is never destroyed here, whereas in the game it
    /// breaks once its health is used up.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool ApplyDamage(float damage) { m_health -= damage; return true; }
}

/// <summary>
/// The host's part of the game: starting the world (instances and the prefab table, then Jotunn's
/// vanilla-prefabs event), spawning prefabs with their own ZDOs, and running frames.
/// </summary>
public static class World
{
    static readonly List<GameObject> s_spawned = new();

    public static void Start()
    {
        if (ZNetScene.instance) return;
        ZDOMan.instance = new ZDOMan();
        var root = new GameObject("_World");
        ZNetScene.instance = root.AddComponent<ZNetScene>();
        ObjectDB.instance = root.AddComponent<ObjectDB>();
        Item("Stone", ItemDrop.ItemData.ItemType.Material);
        foreach (var food in new[] { "RawMeat", "FishRaw", "Raspberry", "Blueberries", "Mushroom", "DeerMeat", "WolfMeat" }) Item(food, ItemDrop.ItemData.ItemType.Consumable);
        Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, Attack.AttackType.Projectile);
        Item("BombOoze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears, Attack.AttackType.Projectile);
        Item("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, Attack.AttackType.Horizontal);
        Item("SledgeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Clubs, Attack.AttackType.Area);
        Item("Bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, Attack.AttackType.Projectile);
        Prefab(PlayerPrefab());
        Prefab(Creature("Boar", 1, .5f, "Raspberry", "Mushroom"));
        Prefab(Creature("Wolf", 1.2f, .6f, "RawMeat"));
        Prefab(Creature("Lox", 4, 1.8f, "Blueberries"));
        foreach (var (name, height, radius) in new[] { ("Neck", .8f, .4f), ("Greyling", 1.2f, .4f), ("Greydwarf", 1.8f, .5f), ("Greydwarf_Elite", 2.5f, .7f), ("Troll", 5, 1.2f), ("Ulv", 1.3f, .6f), ("Fenring", 2.4f, .6f) })
            Prefab(Creature(name, height, radius));
        Prefab(Cart());
        PrefabManager.VanillaPrefabsAvailable();
    }

    /// <summary>An instance of the prefab at the position, with a new ZDO or the given one; a player becomes the local player.</summary>
    public static GameObject Spawn(string prefab, Vector3 position, ZDO zdo = null)
    {
        var go = s_builders[prefab]();
        go.name = prefab + "(Clone)";
        go.transform.position = position;
        var view = go.GetComponent<ZNetView>();
        if (view) ZNetScene.instance.m_instances[(view.m_zdo = zdo ?? ZDOMan.instance.CreateNewZDO(prefab)).m_uid] = view;
        if (go.GetComponent<ItemDrop>() is ItemDrop drop) drop.m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(prefab);
        if (go.GetComponent<Player>() is Player player) Player.m_localPlayer = player;
        go.SetActive(true);
        s_spawned.Add(go);
        return go;
    }

    /// <summary>Unloads the instance and loads it again from its ZDO, as when a player leaves and comes back.</summary>
    public static GameObject Reload(GameObject instance)
    {
        var view = instance.GetComponent<ZNetView>();
        var zdo = view.m_zdo;
        view.m_zdo = null;
        ZNetScene.instance.m_instances.Remove(zdo.m_uid);
        var position = instance.transform.position;
        Object.Destroy(instance);
        return Spawn(zdo.m_prefab, position, zdo);
    }

    /// <summary>Destroys every spawned instance.</summary>
    public static void Clear() { foreach (var go in s_spawned) Object.Destroy(go); s_spawned.Clear(); }

    /// <summary>One Unity frame of dt seconds.</summary>
    public static void Frame(float dt = .02f) { Time.Advance(dt); MonoBehaviour.RunFrame(); }

    static readonly Dictionary<string, Func<GameObject>> s_builders = new();

    static GameObject Prefab(Func<GameObject> build)
    {
        var prefab = build();
        s_builders[prefab.name] = build;
        ZNetScene.instance.m_prefabs[prefab.name] = prefab;
        if (prefab.GetComponent<ItemDrop>()) ObjectDB.instance.m_items.Add(prefab);
        return prefab;
    }

    static GameObject New(string name) { var go = new GameObject(name); go.SetActive(false); return go; }

    static void Item(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None, Attack.AttackType attack = Attack.AttackType.Horizontal) => Prefab(() =>
    {
        var go = New(name);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_skillType = skill, m_maxStackSize = type == ItemDrop.ItemData.ItemType.Material ? 50 : 10 };
        drop.m_itemData.m_shared.m_attack.m_attackType = attack;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    });

    static Func<GameObject> PlayerPrefab() => () =>
    {
        var go = New("Player");
        go.AddComponent<ZNetView>(); go.AddComponent<Rigidbody>(); go.AddComponent<CapsuleCollider>().height = 1.8f; go.AddComponent<Skills>();
        go.AddComponent<Player>().m_name = "Player";
        return go;
    };

    /// <summary>A ground creature with MonsterAI; with foods it is tameable and eats them.</summary>
    static Func<GameObject> Creature(string name, float height, float radius, params string[] diet) => () =>
    {
        var go = New(name);
        go.AddComponent<ZNetView>(); go.AddComponent<Rigidbody>();
        var capsule = go.AddComponent<CapsuleCollider>(); capsule.height = height; capsule.radius = radius; capsule.center = Vector3.up * (height / 2);
        go.AddComponent<Humanoid>().m_name = name;
        var ai = go.AddComponent<MonsterAI>();
        if (diet.Length == 0) return go;
        ai.m_consumeItems = diet.Select(f => ObjectDB.instance.GetItemPrefab(f).GetComponent<ItemDrop>()).ToList();
        var tame = go.AddComponent<Tameable>();
        tame.m_tamedEffect = new EffectList(); tame.m_sootheEffect = new EffectList(); tame.m_petEffect = new EffectList();
        if (name == "Lox") tame.m_saddle = Seat(go, new Vector3(0, 4, -.5f));
        return go;
    };

    static Sadle Seat(GameObject animal, Vector3 attach)
    {
        var seat = new GameObject("Saddle");
        seat.transform.SetParent(animal.transform, false);
        var point = new GameObject("AttachPoint").transform;
        point.SetParent(seat.transform, false);
        point.localPosition = attach;
        var sadle = seat.AddComponent<Sadle>();
        sadle.m_attachPoint = point; sadle.m_attachAnimation = "attach_lox"; sadle.m_mountIcon = new Sprite();
        return sadle;
    }

    static Func<GameObject> Cart() => () =>
    {
        var go = New("Cart");
        go.AddComponent<ZNetView>(); go.AddComponent<Rigidbody>(); go.AddComponent<Collider>(); go.AddComponent<LineRenderer>(); go.AddComponent<WearNTear>();
        Transform Point(string name, Vector3 local) { var t = new GameObject(name).transform; t.SetParent(go.transform, false); t.localPosition = local; return t; }
        var cart = go.AddComponent<Vagon>();
        cart.m_attachPoint = Point("AttachPoint", new Vector3(0, .7f, 1.5f));
        cart.m_lineAttachPoints0 = Point("LineAttach0", new Vector3(-.4f, .8f, 1.2f));
        cart.m_lineAttachPoints1 = Point("LineAttach1", new Vector3(.4f, .8f, 1.2f));
        return go;
    };
}
