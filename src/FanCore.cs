/*
 * Defines the gift identifiers and three Harmony hooks that change game behaviour only while the
 * player's effect host holds the matching gift, plus a component that draws a generated dragon
 * over the player. Each hook reads EffectHost.Player first and lets the game's own method run when
 * there is no host or the gift is missing. The omen hook replaces the drawn item, the availability
 * hook hides banned items, and the rescue hook turns a rescue into a capped sacrifice count.
 * WyvernForm builds its sprites once and shares them, hides the player's main renderer while
 * alive, and restores it when destroyed.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Characters;

namespace FanDarkAbilities
{
    /// <summary>
    /// Gift values are passed to host.Has to test which gifts the player holds.
    /// </summary>
    public enum Gift
    {
        BigBang, Vampire, Intimidation, Harmony, MilkyWay, Defense, Panacea, Enchant, Scarecrow,
        ShadowDodge, Brawler, Judgment, Conductor, Disaster, Regeneration, Legion, PlateArmor,
        Storm, Penance, Cold, Swamp, Wind, Raid, Necromancy, Marksman, Destiny, Chaos, Doppelganger,
        Deadweight, Decay, Secular, Osteoporosis, Spider, DeadChest, Tortoise, Fission,
        InternalBleeding, Necrosis, Fever, Frostbite, Coma, Humility, Void, Ossification,
        Genetic, RedCrown, Fate, TimeExchange, Abyss, Guillotine, WyvernTail, WyvernHead,
        BlackHeart, BlackSun, Wyvern, TrueChaos, WyvernReserve
    }

    [HarmonyPatch(typeof(Services.GearManager), "GetOmenItems")]
    internal static class DuplicateOmenHook
    {
        static bool Prefix(System.Random random, ref GameResources.ItemReference __result)
        {
            var host = EffectHost.Player;
            if (host == null || !host.Has(Gift.DeadChest)) return true;
            // Keeps available gear whose tag has bit 8 set and bit 16 clear, excluding names in
            // WorldRules.Banned.
            var items = GameResources.GearResource.instance.items.Where(i => i.available && ((int)i.gearTag & 8) != 0 && ((int)i.gearTag & 16) == 0 && !WorldRules.Banned.Contains(i.name)).ToArray();
            // With nothing left after filtering, the game's own draw runs instead.
            if (items.Length == 0) return true;
            // Drawing from the game's own random keeps the pick on the same sequence; Next(n)
            // returns 0 to n-1.
            __result = items[random.Next(items.Length)];
            return false;
        }
    }

    [HarmonyPatch(typeof(GameResources.GearReference), "get_available")]
    internal static class BannedItemHook
    {
        static void Postfix(GameResources.GearReference __instance, ref bool __result)
        {
            var host = EffectHost.Player;
            // Only item references are hidden; other gear still reports the game's result.
            if (host != null && host.Has(Gift.Void) && __instance is GameResources.ItemReference && WorldRules.Banned.Contains(__instance.name)) __result = false;
        }
    }

    [HarmonyPatch(typeof(Level.Npc.RescuableNpc), "CRescueConversation")]
    internal static class SacrificeHook
    {
        static bool Prefix(Level.Npc.RescuableNpc __instance, ref IEnumerator __result)
        {
            var host = EffectHost.Player;
            if (host == null || !host.Has(Gift.RedCrown)) return true;
            // Capped at six, so a seventh sacrifice leaves the count at 6.
            host.sacrifices = Math.Min(6, host.sacrifices + 1);
            host.Refresh();
            FanEffect.Flash(host, __instance.transform.position, Color.red, 1f);
            UnityEngine.Object.Destroy(__instance.gameObject);
            // The caller gets a coroutine that ends at once instead of null, so the conversation
            // is skipped.
            __result = Empty();
            return false;
        }
        static IEnumerator Empty()
        {
            yield break;
        }
    }

    public sealed class WyvernForm : MonoBehaviour
    {
        EffectHost host;
        SpriteRenderer body, original, leftWing, rightWing;
        bool originalEnabled;
        static Sprite dragon, wing;

        static void CreateArt()
        {
            // The sprites are static and built once, then shared by every form.
            if (dragon != null) return;
            var t = new Texture2D(96, 64);
            t.filterMode = FilterMode.Point;
            var px = new Color[96 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 96; x++)
            {
                // Original dragon outline: no game asset or external art is used.
                bool body = (x - 46) * (x - 46) / 4 + (y - 26) * (y - 26) < 150;
                // In the body test the x term is divided by 4, so the oval is wider than tall: at
                // y=26, x=70 gives 576/4=144 and is inside, while x=71 gives 625/4=156 and is
                // outside.
                bool head = (x - 69) * (x - 69) + (y - 45) * (y - 45) < 85;
                bool spine = x > 49 && x < 65 && y > 23 && y < 49;
                bool wing = x >= 68 && x < 88 && y >= 39 && y < 47;
                bool tail = x < 40 && x > 5 && Math.Abs(y - (14 + x / 4)) < 3;
                bool leg = (y > 5 && y < 24) && ((x > 36 && x < 42) || (x > 51 && x < 57));
                bool claw = x > 60 && x < 67 && y >= 49 && y < 61;
                if (body || head || spine || wing || tail || leg || claw) px[y * 96 + x] = new Color(.32f, .08f, .48f);
                // Two columns, three rows tall, get an orange colour over the purple.
                if (x == 74 || x == 75) { if (y >= 47 && y <= 49) px[y * 96 + x] = new Color(1f, .65f, .05f); }
                // Every fourth pixel of the wing's top row becomes white.
                if (wing && y == 39 && x % 4 == 0) px[y * 96 + x] = Color.white;
            }
            t.SetPixels(px); t.Apply(); DontDestroyOnLoad(t);
            // At 32 pixels per unit the 96-pixel sprite is three units wide, pivoted low so it
            // sits on the player.
            dragon = Sprite.Create(t, new Rect(0, 0, 96, 64), new Vector2(.5f, .2f), 32);
            DontDestroyOnLoad(dragon);
            var w = new Texture2D(64, 48);
            w.filterMode = FilterMode.Point;
            var wp = new Color[64 * 48];
            for (int y = 0; y < 48; y++) for (int x = 0; x < 64; x++)
            {
                // Column 32 fills rows 1 to 39; column 0 fills rows 17 to 33, narrowing toward the
                // edges.
                if (y < 40 && y > Math.Abs(x - 32) / 2 && y < 44 - Math.Abs(x - 32) / 3)
                    wp[y * 64 + x] = new Color(.6f, .13f, .75f);
            }
            w.SetPixels(wp); w.Apply(); DontDestroyOnLoad(w);
            // The bottom-centre pivot makes rotation swing the wing about its base.
            wing = Sprite.Create(w, new Rect(0, 0, 64, 48), new Vector2(.5f, 0), 32);
            DontDestroyOnLoad(wing);
        }

        public static void Begin(EffectHost h)
        {
            var existing = h.owner.GetComponentInChildren<WyvernForm>();
            // Calling Begin again while a form exists does nothing.
            if (existing != null) return;
            CreateArt();
            var go = new GameObject("FanWyvernForm");
            go.transform.SetParent(h.owner.transform, false);
            go.transform.localPosition = Vector3.zero;
            var f = go.AddComponent<WyvernForm>();
            f.host = h;
            f.original = h.owner.spriteEffectStack.mainRenderer;
            f.originalEnabled = f.original.enabled;
            f.body = go.AddComponent<SpriteRenderer>();
            f.body.sprite = dragon;
            f.body.sortingLayerID = f.original.sortingLayerID;
            // The body draws two orders above the hidden renderer; wings sit one below the body.
            f.body.sortingOrder = f.original.sortingOrder + 2;
            f.leftWing = f.Wing("WingL", -1);
            f.rightWing = f.Wing("WingR", 1);
        }

        SpriteRenderer Wing(string name, int sign)
        {
            var g = new GameObject(name);
            g.transform.SetParent(transform, false);
            g.transform.localPosition = new Vector3(sign * .3f, .5f, 0);
            var r = g.AddComponent<SpriteRenderer>();
            r.sprite = wing;
            r.sortingLayerID = body.sortingLayerID;
            r.sortingOrder = body.sortingOrder - 1;
            return r;
        }

        void LateUpdate()
        {
            // The form removes itself on death, on expiry of wyvernUntil, or on losing the gift.
            if (host == null || host.owner == null || host.owner.health.dead || host.time >= host.wyvernUntil || !host.Has(Gift.Wyvern))
            {
                Destroy(gameObject);
                return;
            }
            original.enabled = false;
            // The negative x scale facing left mirrors the body and both child wings.
            transform.localScale = new Vector3(host.owner.lookingDirection == Character.LookingDirection.Right ? 1 : -1, 1, 1);
            // The flap stays within ±25 degrees, so the left wing swings between -60 and -10 and
            // the right wing between 10 and 60.
            float flap = Mathf.Sin(host.time * 12) * 25;
            leftWing.transform.localRotation = Quaternion.Euler(0, 0, -35 - flap);
            rightWing.transform.localRotation = Quaternion.Euler(0, 0, 35 + flap);
        }

        void OnDestroy()
        {
            // Restores the state saved in Begin however the form is destroyed.
            if (original != null) original.enabled = originalEnabled;
        }
    }
}
