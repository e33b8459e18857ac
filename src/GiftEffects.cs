/*
 * Applies one gift's effect to the player's stats and damage, and spawns simple sprite effects and
 * a decoy that act for an EffectHost. A Harmony prefix on Stat.Update temporarily scales the stat
 * values reachable from carried items and inscriptions, and a finalizer restores them once the
 * update has read them. A postfix on Stat.GetDamage raises the damage multiplier whenever the call
 * stack passes through inscription code. FanEffect components tick on the owner's chronometer,
 * choose behaviour by an integer mode and deal damage through the host. FanDummy counts the
 * owner's hits on itself and removes itself once the gift or the enemies are gone.
 */
using BepInEx;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Customs;
using Characters.Gear;
using Characters.Gear.Items;
using Characters.Gear.Synergy;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using Data;
using HarmonyLib;
using Level;
using Singletons;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace FanDarkAbilities
{
    /// <summary>
    /// Runs only for the player's own Stat while the Humility gift is held, leaving every other
    /// character's stats untouched.
    /// </summary>
    [HarmonyPatch(typeof(Characters.Stat), "Update")]
    static class StatOriginHook
    {
        internal sealed class Restore
        {
            /// <summary>
            /// Original value of every Stat.Value changed by the prefix, keyed by the same object
            /// so the finalizer can put it back.
            /// </summary>
            public readonly Dictionary<Characters.Stat.Value, double> values = new Dictionary<Characters.Stat.Value, double>();
        }

        /// <summary>
        /// Gathers stat sources first and rewrites them only afterwards, so each Values object ends
        /// up with a single factor.
        /// </summary>
        static void Prefix(Characters.Stat __instance, out Restore __state)
        {
            // Stays null on every early return, which tells the finalizer there is nothing to
            // restore.
            __state = null;
            EffectHost host = EffectHost.Player;
            if (host == null || !host.Has(Gift.Humility) || __instance != host.owner.stat) return;
            __state = new Restore();
            Dictionary<Characters.Stat.Values, double> sources = new Dictionary<Characters.Stat.Values, double>();
            Dictionary<Characters.Abilities.IAbility, double> abilities = new Dictionary<Characters.Abilities.IAbility, double>();
            // Item stats shrink by Scale(Humility, 0.30), clamped at zero; for example, a scale of
            // 0.3 gives a factor of 0.7.
            double multiplier = Math.Max(0.0, 1.0 - host.Scale(Gift.Humility, 0.30));
            // Inscription stats grow instead; for example, a Power of 0.5 gives a factor of 1.5.
            double inscriptionMultiplier = 1.0 + host.Power(Gift.Humility);
            foreach (Item item in host.owner.playerComponents.inventory.item.items.Where(i => i != null))
                foreach (MonoBehaviour behaviour in item.GetComponentsInChildren<MonoBehaviour>(true))
                    Collect(behaviour, multiplier, sources, abilities, new HashSet<object>(), 0);
            // Synergy children count only when their type lives in the inscriptions namespace.
            foreach (MonoBehaviour behaviour in host.owner.playerComponents.inventory.synergy.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null && behaviour.GetType().Namespace != null
                        && behaviour.GetType().Namespace.StartsWith("Characters.Gear.Synergy.Inscriptions"))
                    Collect(behaviour, inscriptionMultiplier, sources, abilities, new HashSet<object>(), 0);
            // Ability instances held by the owner are scanned only when their ability was reached
            // from an item or inscription, and they take that source's factor.
            for (int i = 0; i < host.owner.ability.Count; i++)
            {
                IAbilityInstance ability = host.owner.ability[i];
                double factor;
                if (abilities.TryGetValue(ability.ability, out factor))
                    Collect(ability, factor, sources, abilities, new HashSet<object>(), 0);
            }
            foreach (KeyValuePair<Characters.Stat.Values, double> source in sources)
                foreach (Characters.Stat.Value value in source.Key.values)
                    if (!__state.values.ContainsKey(value))
                    {
                        __state.values[value] = value.value;
                        // Percent values are scaled around 1 and all others around 0; for example,
                        // a percent value of 1.2 with factor 0.7 becomes 1.14, and a flat value of
                        // 10 becomes 7.
                        double neutral = value.categoryIndex == Characters.Stat.Category.Percent.index ? 1.0 : 0.0;
                        value.value = neutral + (value.value - neutral) * source.Value;
                    }
        }

        /// <summary>
        /// Walks an object graph by reflection, recording Stat.Values with the factor and noting
        /// IAbility objects found along the way.
        /// </summary>
        static void Collect(object obj, double factor,
                Dictionary<Characters.Stat.Values, double> sources,
                Dictionary<Characters.Abilities.IAbility, double> abilities,
                HashSet<object> visited, int depth)
        {
            // Caps recursion at depth 5 and skips objects already seen from the same root, which
            // guards against cycles.
            if (obj == null || depth > 5 || !visited.Add(obj)) return;
            // Values are leaves: they are recorded and not searched further.
            if (obj is Characters.Stat.Values source) { sources[source] = factor; return; }
            // An ability is recorded but its fields are still searched, because it may hold its
            // own Values.
            if (obj is Characters.Abilities.IAbility ability) abilities[ability] = factor;
            // Collections are expanded element by element, and their own fields are not read;
            // strings are excluded.
            if (obj is System.Collections.IEnumerable enumerable && !(obj is string))
            {
                foreach (object element in enumerable)
                    Collect(element, factor, sources, abilities, visited, depth + 1);
                return;
            }
            Type type = obj.GetType();
            // Only types from the game's own assembly are searched by reflection.
            if (type.Assembly != typeof(Characters.Character).Assembly) return;
            // Only fields declared on the type and its immediate base type are read; deeper
            // ancestors are not.
            List<FieldInfo> fields = AccessTools.GetDeclaredFields(type)
                .Concat(type.BaseType == null ? new List<FieldInfo>() : AccessTools.GetDeclaredFields(type.BaseType))
                .ToList();
            foreach (FieldInfo field in fields)
            {
                if (field.IsStatic) continue;
                object value = field.GetValue(obj);
                // Character references are skipped so the search never wanders from a gear object
                // back into a whole character.
                if (value == null || value is Characters.Character) continue;
                if (value is Characters.Stat.Values || value is Characters.Abilities.IAbility
                        || value is Characters.Abilities.IAbilityInstance || value is Array
                        || field.Name == "_statBonus" || field.Name == "_ability")
                    Collect(value, factor, sources, abilities, visited, depth + 1);
            }
        }

        /// <summary>
        /// Runs after Update whether or not it threw, so the scaled values never outlive one
        /// update; any exception is passed on unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception, Restore __state)
        {
            if (__state != null)
                foreach (KeyValuePair<Characters.Stat.Value, double> pair in __state.values)
                    pair.Key.value = pair.Value;
            return __exception;
        }
    }

    /// <summary>
    /// Gives damage raised from inscription code the Humility bonus, applied once per GetDamage
    /// call.
    /// </summary>
    [HarmonyPatch(typeof(Characters.Stat), "GetDamage")]
    static class InscriptionDamageOriginHook
    {
        static void Postfix(Characters.Stat __instance, ref Damage __result)
        {
            EffectHost host = EffectHost.Player;
            if (host == null || !host.Has(Gift.Humility) || __instance != host.owner.stat) return;
            // The caller is found by walking the current stack; the first frame from the
            // inscriptions namespace triggers the boost.
            StackTrace trace = new StackTrace();
            foreach (StackFrame frame in trace.GetFrames())
            {
                Type declaring = frame.GetMethod().DeclaringType;
                if (declaring == null || declaring.Namespace == null
                        || !declaring.Namespace.StartsWith("Characters.Gear.Synergy.Inscriptions")) continue;
                double multiplier = 1.0 + host.Power(Gift.Humility);
                if (__result.motionType == Damage.MotionType.DOTDamage)
                    multiplier /= Math.Max(0.001, 1.0 - host.Scale(Gift.Humility, 0.30));
                __result.multiplier = __result.multiplier * multiplier;
                return;
            }
        }
    }

    /// <summary>
    /// Behaviour depends on mode: 0 flash, 1 zone, 2 homing orb, 3 storm, 4 projectile, 5 fireball.
    /// </summary>
    public sealed class FanEffect : MonoBehaviour
    {
        static Sprite disk;
        public EffectHost host;
        /// <summary>
        /// Built once and cached: a 32×32 white disk of radius 15 at 32 pixels per unit, so the
        /// sprite is one unit across before scaling.
        /// </summary>
        internal static Sprite Shape
        {
            get
            {
                if (disk != null) return disk;
                Texture2D t = new Texture2D(32, 32);
                t.filterMode = FilterMode.Point;
                Color[] px = new Color[1024];
                for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                    px[y * 32 + x] = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) < 15 ? Color.white : Color.clear;
                t.SetPixels(px); t.Apply();
                // The texture and sprite are marked DontDestroyOnLoad so the cached static
                // reference stays usable after scene loads.
                DontDestroyOnLoad(t);
                disk = Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 32);
                DontDestroyOnLoad(disk); return disk;
            }
        }
        internal string key;
        /// <summary>
        /// tick holds the next time damage may be dealt, except for the fireball, where it holds
        /// the duration of the flame it leaves.
        /// </summary>
        float life, age, tick, radius;
        double damage;
        int mode;
        Vector3 start, velocity, destination;
        readonly HashSet<int> hit = new HashSet<int>();
        Character target;
        SpriteRenderer sprite;
        /// <summary>
        /// Parents the object under the current map when one exists, and scales the unit-wide disk
        /// to a diameter of radius × 2.
        /// </summary>
        static FanEffect Make(EffectHost h, Vector3 pos, float duration, float radius, double damage, string key, Color color, int mode)
        {
            GameObject go = new GameObject("FanFX_" + key);
            if (Map.Instance != null) go.transform.SetParent(Map.Instance.transform);
            go.transform.position = pos;
            FanEffect e = go.AddComponent<FanEffect>(); e.host = h; e.life = duration; e.radius = radius;
            e.damage = damage; e.key = key; e.mode = mode; e.start = pos; e.sprite = go.AddComponent<SpriteRenderer>();
            e.sprite.sprite = Shape; e.sprite.color = color; e.sprite.sortingOrder = 100;
            go.transform.localScale = Vector3.one * (radius * 2f); return e;
        }
        public static void Flash(EffectHost h, Vector3 pos, Color color, float radius) { Make(h, pos, .25f, radius, 0, "Flash", color, 0); }
        public static void Zone(EffectHost h, Vector3 pos, float radius, float duration, double damage, string key, Color color)
        { Make(h, pos, duration, radius, damage, key, color, 1); }
        public static void Orb(EffectHost h, Vector3 pos, float duration, double damage, string key, Color color)
        { Make(h, pos, duration, .2f, damage, key, color, 2); }
        public static void Storm(EffectHost h, Vector3 pos, float duration, double damage) { Make(h, pos, duration, 1.1f, damage, "Storm", Color.cyan, 3); }
        public static void Projectile(EffectHost h, Vector3 pos, Vector2 dir, float speed, double damage, string key, Color color)
        {
            FanEffect e = Make(h, pos, 2, .2f, damage, key, color, 4); e.velocity = dir * speed; e.transform.localScale = new Vector3(.8f, .12f, 1);
        }
        public static void Fireball(EffectHost h, Vector3 start, Vector3 end, float flameDuration, double damage)
        {
            FanEffect e = Make(h, start, .6f, .25f, damage, "Fireball", new Color(1, .35f, .05f), 5);
            // Reuses tick to carry the flame duration until the fireball lands.
            e.destination = end; e.tick = flameDuration;
        }
        public static bool InZone(EffectHost h, Vector3 point, string key)
        {
            // Compares against each effect's centre and radius, searching every live FanEffect in
            // the scene.
            return FindObjectsOfType<FanEffect>().Any(e => e.host == h && e.key == key && Vector3.Distance(point, e.transform.position) < e.radius);
        }
        void Update()
        {
            // Effects destroy themselves once their host or owner is gone or the owner is dead.
            if (host == null || host.owner == null || host.owner.health.dead) { Destroy(gameObject); return; }
            // Time comes from the owner's chronometer; a zero step, as when time is stopped,
            // freezes the effect, including its lifetime.
            float d = host.owner.chronometer.master.deltaTime;
            if (d <= 0) return;
            age += d;
            if (age >= life)
            {
                // On landing, a fireball leaves a Flame zone at 40% of its damage and bursts at
                // the full amount.
                if (mode == 5)
                {
                    Zone(host, destination, 1f, tick, damage * .4, "Flame", new Color(1, .3f, .05f));
                    host.Burst(destination, 1.5f, damage, "Fireball", false);
                }
                Destroy(gameObject); return;
            }
            // A flash fades linearly and deals no damage.
            if (mode == 0) { Color c = sprite.color; c.a = 1 - age / life; sprite.color = c; return; }
            if (mode == 5)
            {
                // Travels in a straight line with a sine lift that peaks 2 units up halfway
                // through the flight.
                transform.position = Vector3.Lerp(start, destination, age / life) + Vector3.up * Mathf.Sin(age / life * 3.14159f) * 2;
                return;
            }
            if (mode == 2)
            {
                // Retargets the nearest enemy whenever it has none or its target died.
                if (target == null || target.health.dead)
                    target = host.Enemies().OrderBy(e => (e.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
                // With no enemies left, it hovers one unit above the owner and sways sideways.
                if (target == null) { transform.position = host.owner.transform.position + new Vector3(Mathf.Sin(age * 4) * 1, 1, 0); return; }
                // Homes at 7 units per second toward the centre of the target's collider.
                transform.position = Vector3.MoveTowards(transform.position, target.collider.bounds.center, d * 7);
                // Strikes at most once every 0.5 s while within 0.4 units; a Ghost orb also bursts
                // at half damage and destroys itself on its first hit.
                if (Vector3.Distance(transform.position, target.collider.bounds.center) < .4f && host.time >= tick)
                {
                    tick = host.time + .5f;
                    host.Strike(target, damage, key, false, Damage.AttackType.Additional);
                    if (key == "Ghost") { host.Burst(transform.position, 1, damage * .5, key, false); Destroy(gameObject); }
                }
                return;
            }
            else if (mode == 4)
            {
                Vector3 old = transform.position; transform.position += velocity * d;
                foreach (Character e in host.Enemies())
                {
                    // Tests the path from the last position to the new one, not just the end
                    // point, so a fast projectile cannot skip past an enemy in one frame.
                    Vector3 p = e.collider.bounds.ClosestPoint(transform.position);
                    float dist = DistanceSegment(p, old, transform.position);
                    // The instance-ID set lets each projectile hit a given enemy only once.
                    if (dist <= .4f && hit.Add(e.GetInstanceID()))
                    {
                        host.Strike(e, damage, key, key == "Wind", Damage.AttackType.Projectile);
                        // The stun chance before Scale is 0.05 + 0.05 × level; for example, level
                        // 2 gives 0.15.
                        if (key == "Wind" && UnityEngine.Random.value < host.Scale(Gift.Wind, .05 + .05 * host.Level(Gift.Wind)))
                            host.Status(e, CharacterStatus.Kind.Stun);
                    }
                }
                return;
            }
            else if (mode == 3) transform.position = start + Vector3.right * Mathf.Sin(age * 2) * 3;
            // A Wyvern zone stays on the owner.
            if (key == "Wyvern") transform.position = host.owner.transform.position;
            // Overrides the disk scale set in Make: storms become a tall column and zones a flat
            // bar.
            transform.localScale = mode == 3 ? new Vector3(radius, 2.5f, 1) : new Vector3(radius * 2, .25f, 1);
            Color cc = sprite.color; cc.a = .4f; sprite.color = cc;
            // Zones and storms pulse every 0.5 s, hitting enemies whose position lies within
            // radius of the effect's centre.
            if (damage > 0 && host.time >= tick)
            {
                tick = host.time + .5f;
                foreach (Character e in host.Enemies().Where(e => Vector3.Distance(e.transform.position, transform.position) < radius))
                    host.Strike(e, damage, key, false, Damage.AttackType.Additional);
            }
        }
        /// <summary>
        /// Distance from p to the segment ab, clamped to its ends and falling back to a when a
        /// equals b; for example, a = (0,0), b = (2,0) and p = (1, 0.3) give 0.3.
        /// </summary>
        static float DistanceSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 v = b - a; float t = v.sqrMagnitude == 0 ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, v) / v.sqrMagnitude);
            return Vector3.Distance(p, a + v * t);
        }
    }

    /// <summary>
    /// A decoy on the enemy-body layer that counts the owner's hits and reports them to the host
    /// instead of taking damage.
    /// </summary>
    public sealed class FanDummy : Level.DestructibleObject, Characters.ITarget
    {
        public EffectHost host;
        BoxCollider2D body;
        public override Collider2D collider => body;
        Character ITarget.character => null;
        DestructibleObject ITarget.damageable => this;
        Transform ITarget.transform => transform;
        public static void Create(EffectHost h)
        {
            GameObject go = new GameObject("FanScarecrow");
            if (Map.Instance != null) go.transform.SetParent(Map.Instance.transform);
            int layer = LayerMask.NameToLayer("EnemyBody");
            // Falls back to layer 10 when no layer with that name exists.
            go.layer = layer < 0 ? 10 : layer;
            // Placed up to 3 units to either side of the owner.
            go.transform.position = h.owner.transform.position + Vector3.right * UnityEngine.Random.Range(-3f, 3f);
            FanDummy d = go.AddComponent<FanDummy>(); d.host = h;
            d.body = go.AddComponent<BoxCollider2D>(); d.body.size = new Vector2(.7f, 1.5f); d.body.isTrigger = true;
            Target target = go.AddComponent<Target>();
            target.damageable = d;
            // The Target component's private collider is set to the dummy's trigger box through
            // Plugin.Set.
            Plugin.Set(target, "_collider", d.body);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = Catalog.Icon(8, false); sr.color = new Color(.8f, .6f, .3f); sr.sortingOrder = 5;
            go.transform.localScale = Vector3.one;
        }
        public override void Hit(Character from, ref Damage damage, Vector2 force)
        {
            // Counts only positive hits from the owner and at most one every 0.12 s; the damage is
            // not applied to the dummy.
            if (host == null || from != host.owner || damage.amount <= 0 || host.time < lastHit + .12f) return;
            lastHit = host.time; host.ScarecrowHit();
            FanEffect.Flash(host, transform.position, Color.green, .4f);
        }
        float lastHit;
        void Update()
        {
            // The dummy removes itself once its host is gone, the Scarecrow gift is lost or no
            // enemies remain.
            if (host == null || !host.Has(Gift.Scarecrow) || !host.Enemies().Any()) Destroy(gameObject);
        }
    }
}
