/*
 * Defines two pieces: a self-check that exercises every upgrade against the live player, and a
 * fate table that adds stat and damage changes chosen by the player's current skull family. The
 * check records the player's upgrade slots, levels, health and random state before it starts. It
 * then equips one upgrade at a time through EffectHost, builds synthetic hits, passes them through
 * the host's Outgoing or Incoming hooks, and compares each resulting multiplier. A finally block
 * restores what was recorded, whether or not a check fails. FateDesign parses its table once in a
 * static constructor. Stats and Damage read that table only while Gift.Fate is equipped, scaling
 * every value by Power(Gift.Fate).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Services;
using Singletons;
using Characters;
using Characters.AI;
using Characters.Actions;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Upgrades;
using Characters.Operations;
using Characters.Player;
using Data;
using GameResources;
using Level;
using Platforms;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FanDarkAbilities
{
    /// <summary>
    /// Runs only against a loaded level, because it needs the level manager's player. It changes
    /// that player's real upgrade inventory while it runs and puts it back at the end.
    /// </summary>
    internal static class ExpansionVerification
    {
        /// <summary>
        /// Any failure throws, which ends the check sequence at that point and jumps to the restore
        /// block in Run. Each check that passes writes one log line.
        /// </summary>
        private static void Assert(bool b, string name) { if (!b) throw new Exception("EXPANSION FAIL: " + name); Debug.Log("EXPANSION PASS: " + name); }
        /// <summary>
        /// Compares doubles within 0.001 so floating-point error in multiplied factors does not
        /// cause a failure. The message carries both values for diagnosis.
        /// </summary>
        private static void Near(double actual, double expected, string name) { Assert(Math.Abs(actual - expected) < .001, name + " actual=" + actual + " expected=" + expected); }
        /// <summary>
        /// Leaves exactly one upgrade equipped, in slot 0. Every occupied slot is detached before
        /// removal. Single throws if no upgrade reference, or more than one, has the catalog id as
        /// its name. The host and stats are refreshed afterwards so the hooks and stat values see
        /// the new upgrade before the next hit is built.
        /// </summary>
        private static UpgradeObject Equip(EffectHost host, Gift gift, int level)
        {
            var inv = host.owner.playerComponents.inventory.upgrade;
            for (var i = 0; i < inv.upgrades.Count; i++) if (inv.upgrades[i] != null) { inv.upgrades[i].Detach(); inv.Remove(i); }
            var reference = UpgradeResource.instance.upgradeReferences.Single(r => r.name == Catalog.All[(int)gift].id);
            inv.EquipAt(reference, 0);
            var u = inv.upgrades[0];
            u.SetLevel(level); host.Refresh(); host.owner.stat.Update();
            return u;
        }
        /// <summary>
        /// Builds a 100-point physical hit owned by the player. Only the motion and attack type
        /// vary, and the checks read just the multiplier these hooks set.
        /// </summary>
        private static Damage Attack(EffectHost h, Damage.MotionType motion, Damage.AttackType type)
        {
            return new Damage(h.owner, 100, Vector2.zero, Damage.Attribute.Physical, type, motion, 1, 0, 0, 1, 1, true, false, 0, 0, 0, null, 1);
        }
        /// <summary>
        /// The order matters: snapshot, then all assertions inside try, then restore in finally.
        /// Moving any check outside the try would leave the player stripped of upgrades if that
        /// check failed.
        /// </summary>
        internal static void Run()
        {
            var character = Singleton<Service>.Instance.levelManager.player;
            if (character == null) throw new Exception("Player required");
            var host = EffectHost.Ensure(character);
            var inv = character.playerComponents.inventory.upgrade;
            // Slot references and levels are kept as parallel arrays indexed by slot. This lets
            // the restore put each upgrade back at its original position and level, with empty
            // slots left empty.
            var ordered = inv.upgrades.Select(u => u == null ? null : u.reference).ToArray();
            var levels = inv.upgrades.Select(u => u == null ? 0 : u.level).ToArray();
            var health = character.health.currentHealth;
            // Saving Random.state means random draws made during the checks, such as the Gambler
            // roll in FateDesign.Damage, do not shift the run's later random sequence.
            var rng = Random.state;
            try
            {
                // The assertion name gives the reason for 57 rather than 56: 56 definitions plus
                // one reserved slot. Ids must be distinct because Equip finds upgrades by their
                // id.
                Assert(Catalog.All.Count == 57, "56 definitions and one reserved slot");
                Assert(Catalog.All.Select(d => d.id).Distinct().Count() == 57, "unique save identifiers");
                foreach (var d in Catalog.All)
                {
                    // Each Gift value must equal its entry's index in Catalog.All, because Equip
                    // looks entries up by (int)gift.
                    Assert(Catalog.All[(int)d.gift] == d, "stable enum/catalog mapping " + d.title);
                    // Every definition is equipped at its maximum level. The loop confirms both
                    // that the level was applied and that the upgrade exposes an ability at that
                    // level.
                    var u = Equip(host, d.gift, d.levels);
                    Assert(u.maxLevel == d.levels && u.level == d.levels, "instantiate/attach/level " + d.title);
                    Assert(u.GetCurrentAbility() != null, "attached ability " + d.title);
                }
                Equip(host, Gift.Harmony, 3);
                var harmony = Attack(host, Damage.MotionType.Basic, Damage.AttackType.Melee);
                host.Outgoing(null, ref harmony);
                // Expected value from the assertion below: the hit gets ×1.6 when final physical
                // and magic attack differ by at most 1, and ×1 otherwise. For example, 50 against
                // 51 gives a gap of 1 and an expected 1.6, while 50 against 52 expects 1.
                var gap = Math.Abs(character.stat.GetFinal(Stat.Kind.PhysicalAttackDamage) - character.stat.GetFinal(Stat.Kind.MagicAttackDamage));
                Near(harmony.multiplier, gap <= 1 ? 1.6 : 1, "Harmony threshold");
                Equip(host, Gift.Marksman, 3);
                var projectile = Attack(host, Damage.MotionType.Basic, Damage.AttackType.Projectile);
                host.Outgoing(null, ref projectile); Near(projectile.multiplier, 1.45, "Marksman projectile");
                var melee = Attack(host, Damage.MotionType.Basic, Damage.AttackType.Melee);
                host.Outgoing(null, ref melee); Near(melee.multiplier, 1, "Marksman melee excluded");
                Equip(host, Gift.Raid, 3);
                var dash = Attack(host, Damage.MotionType.Dash, Damage.AttackType.Melee);
                host.Outgoing(null, ref dash); Near(dash.multiplier, 1.75, "Raid dash");
                Equip(host, Gift.Ossification, 1);
                var item = Attack(host, Damage.MotionType.Item, Damage.AttackType.Projectile);
                host.Outgoing(null, ref item); Near(item.multiplier, 0, "Ossification item suppression");
                var skill = Attack(host, Damage.MotionType.Skill, Damage.AttackType.Melee);
                host.Outgoing(null, ref skill); Near(skill.multiplier, 1.7, "Ossification skill amplification");
                Equip(host, Gift.PlateArmor, 2);
                var incoming = Attack(host, Damage.MotionType.Skill, Damage.AttackType.Melee);
                host.Incoming(ref incoming); Near(incoming.multiplier, .5, "PlateArmor first hit");
                Equip(host, Gift.Deadweight, 1);
                var empty = Attack(host, Damage.MotionType.Basic, Damage.AttackType.Melee);
                // Expected value is 1 + 0.5 per empty item slot. For example, three null slots
                // expect 2.5 and a full inventory expects 1.
                host.Outgoing(null, ref empty); Near(empty.multiplier, 1 + character.playerComponents.inventory.item.items.Count(i => i == null) * .5, "Deadweight empty slots");
                Equip(host, Gift.Fission, 1);
                var fissionDamage = Attack(host, Damage.MotionType.Basic, Damage.AttackType.Melee);
                host.Outgoing(null, ref fissionDamage); Near(fissionDamage.multiplier, 3, "Fission outgoing damage");
                Equip(host, Gift.Frostbite, 1);
                var frostbite = Attack(host, Damage.MotionType.Basic, Damage.AttackType.Melee);
                host.Outgoing(null, ref frostbite); Near(frostbite.multiplier, .85, "Frostbite penalty");
                Equip(host, Gift.WyvernHead, 1);
                var wyvern = Attack(host, Damage.MotionType.Basic, Damage.AttackType.Melee);
                // Incoming is used here, so this tests damage the player takes, not damage they
                // deal.
                host.Incoming(ref wyvern); Near(wyvern.multiplier, 1.25, "Wyvern head incoming");
                Equip(host, Gift.Raid, 3);
                // EquipAt is called directly instead of Equip, because Equip would clear slot 0.
                // Raid stays in slot 0 and FanBlackSun goes into slot 1. Refresh then makes the
                // host read both.
                inv.EquipAt(UpgradeResource.instance.upgradeReferences.Single(r => r.name == "FanBlackSun"), 1);
                host.Refresh();
                var blackSunBase = Attack(host, Damage.MotionType.Dash, Damage.AttackType.Melee);
                // Raid alone gave 1.75. The expected 1.375 is 1 + 0.75 / 2, so with FanBlackSun
                // equipped Raid's bonus must be halved.
                host.Outgoing(null, ref blackSunBase); Near(blackSunBase.multiplier, 1.375, "BlackSun halves normal bonus");
                Equip(host, Gift.Ossification, 1);
                inv.EquipAt(UpgradeResource.instance.upgradeReferences.Single(r => r.name == "FanBlackSun"), 1);
                host.Refresh();
                var blackSunCurse = Attack(host, Damage.MotionType.Skill, Damage.AttackType.Melee);
                // Ossification's skill bonus alone gave 1.7. The expected 2.4 is 1 + 0.7 × 2, so
                // here FanBlackSun must double the bonus.
                host.Outgoing(null, ref blackSunCurse); Near(blackSunCurse.multiplier, 2.4, "BlackSun doubles curse bonus");
                Debug.Log("EXPANSION VERIFICATION COMPLETE");
            }
            finally
            {
                // All slots are cleared first so that re-equipping by index cannot collide with
                // upgrades left over from the checks.
                for (var i = 0; i < inv.upgrades.Count; i++) if (inv.upgrades[i] != null) { inv.upgrades[i].Detach(); inv.Remove(i); }
                // Levels are set right after each EquipAt, using the index-matched snapshot.
                for (var i = 0; i < ordered.Length; i++) if (ordered[i] != null) { inv.EquipAt(ordered[i], i); inv.upgrades[i].SetLevel(levels[i]); }
                // Restores stats, health and random state. Only in-memory state is restored, and
                // no save is written.
                host.Refresh(); character.stat.Update(); character.health.SetCurrentHealth(health); Random.state = rng;
                Debug.Log("EXPANSION VERIFICATION INVENTORY RESTORED (no save invoked)");
            }
        }
    }
    /// <summary>
    /// One fate entry: display text plus named numeric values. The static table maps a skull family
    /// name to its entry.
    /// </summary>
    internal sealed class FateDesign
    {
        public string title, description;
        /// <summary>
        /// Keys are read in two ways. Stats looks each key up as a Stat.Kind member name and skips
        /// keys that don't match one. Damage reads a fixed set of lowercase keys. A key that
        /// neither reads has no effect.
        /// </summary>
        public readonly Dictionary<string, double> values = new Dictionary<string, double>();
        private static readonly Dictionary<string, FateDesign> definitions = new Dictionary<string, FateDesign>();
        /// <summary>
        /// Data has the form "key=value;key=value". Every part must contain '=', or indexing kv[1]
        /// throws. Invariant culture makes ".25" parse the same in every locale. A repeated key, or
        /// a repeated skull, overwrites the earlier one.
        /// </summary>
        private static void Add(string skull, string title, string description, string data)
        {
            var d = new FateDesign { title = title, description = description };
            foreach (var part in data.Split(';')) { var kv = part.Split('='); d.values[kv[0]] = double.Parse(kv[1], System.Globalization.CultureInfo.InvariantCulture); }
            definitions[skull] = d;
        }
        /// <summary>
        /// Entries whose only data is "special=1" carry none of the keys that Damage reads, so this
        /// class gives them no damage change. "Unknown" must stay defined because For falls back to
        /// it.
        /// </summary>
        static FateDesign()
        {
            Add("Sword", "피의 서약", "출혈 피해 +180%, 최대 체력 -25%.", "bleed=1.8;Health=-.25");
            Add("Ent", "되돌아가는 뿌리", "대시 시작 지점에 씨앗을 심습니다. 다음 스킬 사용 시 씨앗으로 강제 귀환하며 주변 적을 2초간 묶고 뿌리 피해 18을 줍니다.", "special=1");
            Add("Monkey", "돌에 새긴 잔향", "스킬 사용 후 0.7초간 직접 공격 피해를 줄 수 없습니다. 이후 시전 위치에서 3초간 적을 추적하는 분신탄 3개가 나타납니다(각 타격 피해 12).", "special=1");
            Add("Mage", "마력 소진", "스킬 피해 +120%. 스킬 사용 시 체력 2 소모.", "skill=1.2;skillCost=2");
            Add("Slave", "쇠사슬의 맹세", "방 입장 시 방어막 60. 받는 피해 +30%.", "roomShield=60;incoming=.3");
            Add("Mummy", "사자의 붕대", "적 처치 또는 회복 효과를 받으면 붕대를 1개 모읍니다(최대 6, 회복 획득 간격 0.5초). 회복 효과는 체력을 회복시키지 않습니다. 치명상 시 붕대 6개를 소모해 체력 20%로 살아납니다.", "special=1");
            Add("Gargoyle", "석상의 날개", "공중에서 주는 피해 +100%, 지상에서 -40%.", "air=1;ground=-.4");
            Add("Frost", "세 겹의 얼음관", "빙결은 공격으로 풀리지 않습니다. 빙결된 적에게 가하는 직접 공격의 첫 두 타는 피해 대신 얼음 균열을 쌓습니다. 세 번째 타는 정상 피해와 주변 쇄빙 피해 30을 발생시키고 균열을 초기화합니다.", "special=1");
            Add("Minotaur", "멈출 수 없는 돌진", "스킬 사용 후 3초 안에 대시하면 대시 시작 0.35초 뒤 주변에 피해 30과 기절 충격파를 만듭니다. 기한 내 대시하지 않으면 자신이 기절합니다.", "special=1");
            Add("Hunter", "완벽한 사냥", "투사체 피해 +60%, 근접 피해 -60%.", "projectile=.6;melee=-.6");
            Add("Genie", "모래시계의 귀환", "스킬 사용 1.2초 뒤 시전 지점으로 강제 귀환하며 주변에 피해 20과 기절을 줍니다. 귀환 후 0.5초 안의 공격 1회를 막습니다.", "special=1");
            Add("Ghoul", "끝없는 폭식", "최대 체력 +100%, 받는 회복량 -50%.", "Health=1;TakingHealAmount=-.5");
            Add("Rockstar", "무대를 떠나지 마", "기본공격 8회마다 4초간 무대를 엽니다. 무대 반경 3m에 1초마다 피해 12를 줍니다. 공연이 끝나기 전에 무대를 벗어나면 자신이 기절합니다.", "special=1");
            Add("Ninja", "금지된 보법", "대시 공격 피해 +100%. 대시할 때 체력 1 소모.", "dash=1;dashCost=1");
            Add("DarkPaladin", "타락한 성역", "방어막이 있으면 피해 +60%, 없으면 받는 피해 +50%.", "shieldDamage=.6;unshieldedIncoming=.5");
            Add("LivingArmor", "꺼지지 않는 불씨", "스킬 피해 +60%, 받는 회복량 -35%.", "skill=.6;TakingHealAmount=-.35");
            Add("Prisoner", "저주받은 세포", "물리·마법 공격력 +80%. 피격 시 골드 10 소모.", "PhysicalAttackDamage=.8;MagicAttackDamage=.8;hitGold=10");
            Add("Ascetic", "고통을 움켜쥐다", "피격 시 원한을 1개 모읍니다(최대 3). 다음 잡기 사용 시 모두 소모해 원한당 피해 12와 기절 충격파를 줍니다. 원한이 남아 있는 동안 회복 효과를 받지 못합니다.", "special=1");
            Add("Reaper", "영혼의 거래", "적 처치 시 체력 2 회복. 최대 체력 -40%.", "killHeal=2;Health=-.4");
            Add("Champion", "끝없는 광란", "공격속도 +80%, 받는 피해 +50%.", "AttackSpeed=.8;incoming=.5");
            Add("Yaksha", "나찰의 영역", "3미터 안의 적에게 피해 +120%, 멀리 있는 적에게 -40%.", "near=1.2;far=-.4");
            Add("Archlich", "생명을 태운 파멸", "마법 공격력 +150%, 최대 체력 -35%.", "MagicAttackDamage=1.5;Health=-.35");
            Add("DavyJones", "아군 없는 포격", "스킬 3회마다 가까운 적의 위치 3곳에 유령 포격을 예고합니다. 1초 후부터 차례로 착탄하여 각 피해 30을 주며, 자신이 폭발 반경 1.5m 안에 있으면 체력 5를 소모합니다.", "special=1");
            Add("Skul", "돌아오지 않는 뼈", "스킬 시전 위치에 뼈 표식을 남깁니다. 회수 전에는 기본공격 피해를 줄 수 없습니다. 다음 대시 사용 시 표식으로 강제 귀환하고 스킬의 남은 쿨다운을 2초 줄이며 주변에 피해 16을 줍니다.", "special=1");
            Add("Warrior", "일격의 집념", "집중속도 +200%, 기본공격 속도 -50%.", "ChargingSpeed=2;BasicAttackSpeed=-.5");
            Add("Shield", "반격만이 살길", "공격을 막아야 1.5초간 직접 공격이 가능해집니다. 그 안에 기본공격을 적중시키면 주변에 피해 35와 기절 충격파를 주고 공격 기회가 닫힙니다.", "special=1");
            Add("Spear", "돌아오는 창끝", "기본공격의 직접 피해가 사라집니다. 대시 시작 0.3초 뒤 현재 위치에 창 표식을 남깁니다. 다음 기본공격은 표식을 소모해 대시 시작 지점을 향한 관통 창(피해 35)을 발사합니다.", "special=1");
            Add("Thief", "목숨값", "골드 획득 +200%, 받는 피해 +50%.", "gold=2;incoming=.5");
            Add("Werewolf", "하나의 사냥감", "처음 공격한 적을 5초간 사냥감으로 정합니다. 사냥감이 살아 있는 동안 다른 적에게 직접 공격 피해를 주지 못합니다. 대시하면 사냥감에 상처와 추적탄(피해 15, 1초 간격)을 보냅니다. 사냥감 처치 시 체력 2를 회복합니다.", "special=1");
            Add("Alchemist", "금단의 연쇄반응", "기본공격 적중 시 중독을 부여합니다. 스킬은 직접 피해 대신 중독을 화상으로 바꾸고, 화상은 소모하여 주변에 피해 24와 중독을 일으킵니다. 같은 적의 반응 간격은 0.4초입니다.", "special=1");
            Add("Recruit", "고독한 지휘관", "소환물 피해 +80%, 기본공격 피해 -40%.", "minion=.8;basic=-.4");
            Add("Bomber", "파괴 충동", "폭발 피해 +180%, 받는 피해 +50%.", "explosion=1.8;incoming=.5");
            Add("Clown", "회수하지 못한 패", "기본공격은 직접 피해 대신 적에게 카드를 꽂습니다(최대 5, 적별 간격 0.15초). 스킬 사용 시 카드를 모두 터뜨려 장당 피해 12를 줍니다. 4초간 회수하지 않은 카드는 장당 자신의 체력 1을 소모합니다.", "special=1");
            Add("Water", "밀물 뒤의 썰물", "스킬의 직접 피해가 사라지고 시전 위치에 4초간 웅덩이를 만듭니다(반경 2m, 0.5초마다 피해 6). 대시하면 웅덩이를 소모해 자신을 향하는 파도(피해 35)를 발사합니다.", "special=1");
            Add("Samurai", "발도의 대가", "스킬 피해 +180%, 기본공격 피해 -60%.", "skill=1.8;basic=-.6");
            Add("Berserker", "붉은 분노", "잃은 체력 비율당 피해 최대 +180%, 받는 회복량 -50%.", "missingHealth=1.8;TakingHealAmount=-.5");
            Add("Rider", "꺼지지 않는 질주", "이동거리 3m마다 3초간 불길을 남깁니다(반경 1m, 0.5초마다 피해 6). 적이 있는 방에서 1.5초 이상 멈추면 다시 이동할 때까지 1초마다 체력 2를 소모합니다.", "special=1");
            Add("Predator", "사냥의 굴레", "적 처치 시 모든 스킬 쿨다운 10% 감소. 받는 피해 +40%.", "killCooldown=.1;incoming=.4");
            Add("King", "왕관의 무게", "스킬 쿨다운 속도 +120%, 이동속도 -30%.", "SkillCooldownSpeed=1.2;MovementSpeed=-.3");
            Add("Gambler", "목숨을 건 판돈", "타격마다 피해 -50~+200% 무작위, 받는 피해 +25%.", "gamble=1;incoming=.25");
            Add("Aladdin", "욕망의 등불", "골드 획득 +150%, 최대 체력 -30%.", "gold=1.5;Health=-.3");
            Add("Viking", "얼어붙은 맹세", "빙결된 적에게 피해 +150%, 빙결되지 않은 적에게 -40%.", "frozen=1.5;unfrozen=-.4");
            Add("Warlock", "심연의 집중", "집중속도 +200%. 스킬 사용 시 체력 3 소모.", "ChargingSpeed=2;skillCost=3");
            Add("GraveDigger", "무덤지기의 장부", "적 처치 시 영혼을 1개 저장합니다(최대 3, 방 이동 후 유지). 스킬의 직접 피해가 사라지고, 영혼 1개를 소모해 4초간 적을 추적하는 망령을 소환합니다(타격 피해 18). 영혼이 없으면 망령을 소환하지 못합니다.", "special=1");
            Add("Dominator", "지배의 굴레", "기본공격 피해 +150%, 스킬 쿨다운 속도 -50%.", "basic=1.5;SkillCooldownSpeed=-.5");
            Add("GuanYu", "일기당천", "스킬 피해 +100%, 치명타 확률 -25%p.", "skill=1;CriticalChance=-.25");
            Add("ChiefGuard", "최후의 경호", "방어막 보유 시 피해 +140%, 없으면 받는 피해 +50%.", "shieldDamage=1.4;unshieldedIncoming=.5");
            Add("Dracula", "핏빛 만찬", "처치 시 체력 5 회복, 최대 체력 -50%.", "killHeal=5;Health=-.5");
            Add("PlagueDoctor", "죽음의 역병", "중독 피해 +200%, 화상 피해 -70%.", "poison=2;burn=-.7");
            Add("Harpy", "추락의 맹세", "공중에서 피해 +150%, 지상에서 -50%.", "air=1.5;ground=-.5");
            Add("Slime", "끝없는 재생", "회복량 +150%, 받는 피해 +60%.", "TakingHealAmount=1.5;incoming=.6");
            Add("Balrog", "심연의 불꽃", "화상 피해 +200%, 회복량 -50%.", "burn=2;TakingHealAmount=-.5");
            Add("HeroSkul", "부서지는 왕관", "가하는 피해 +150%, 최대 체력 -60%.", "damage=1.5;Health=-.6");
            Add("Unknown", "이름 없는 숙명", "물리·마법 공격력 +80%, 받는 피해 +30%.", "PhysicalAttackDamage=.8;MagicAttackDamage=.8;incoming=.3");
        }
        /// <summary>
        /// A missing key reads as 0, which lets Damage add every key unconditionally without
        /// changing the result for entries that lack it.
        /// </summary>
        public double this[string key] { get { double value; return values.TryGetValue(key, out value) ? value : 0; } }
        /// <summary>
        /// Any family without an entry, including an empty name, gets the "Unknown" entry.
        /// </summary>
        public static FateDesign For(EffectHost h) { FateDesign value; return definitions.TryGetValue(SkullRules.State(h).family, out value) ? value : definitions["Unknown"]; }
        public static void Stats(EffectHost h, List<Stat.Value> result)
        {
            // Power scales every value. For example, AttackSpeed=.8 at power 2 adds 1.6 percentage
            // points.
            if (!h.Has(Gift.Fate)) return; var d = For(h); var power = h.Power(Gift.Fate);
            foreach (var kv in d.values)
            {
                // Keys such as "skill" or "incoming" are not Stat.Kind member names, so GetField
                // returns null for them and they are skipped.
                var field = typeof(Stat.Kind).GetField(kv.Key); if (field == null) continue;
                var kind = (Stat.Kind)field.GetValue(null);
                // Health is applied as a percent multiplier, 1 + value × power, floored at 0.05.
                // For example, Health=-.6 at power 1 gives 0.4. At power 2 it would give -0.2, so
                // it is clamped to 0.05 and maximum health never reaches zero or goes negative.
                // Freeze and stun durations are added as constants, and every other stat as
                // percentage points.
                var shared = kind == Stat.Kind.Health;
                var seconds = kind == Stat.Kind.FreezeDuration || kind == Stat.Kind.StunDuration;
                result.Add(new Stat.Value(shared ? Stat.Category.Percent : seconds ? Stat.Category.Constant : Stat.Category.PercentPoint, kind, shared ? Math.Max(.05, 1 + kv.Value * power) : kv.Value * power));
            }
        }
        public static void Damage(EffectHost h, Character target, ref Characters.Damage damage, ref double multiplier)
        {
            // All matching bonuses and penalties are summed into one extra value, then applied
            // once as a scaled factor at the end.
            if (!h.Has(Gift.Fate)) return; var d = For(h); var extra = d["damage"];
            // Minion hits and direct hits are exclusive: a hit whose attacker is a PlayerMinion
            // takes "minion", and any other hit takes "direct".
            extra += damage.attacker.character != null && damage.attacker.character.type == Character.Type.PlayerMinion ? d["minion"] : d["direct"];
            if (damage.motionType == Characters.Damage.MotionType.Basic) extra += d["basic"]; if (damage.motionType == Characters.Damage.MotionType.Skill) extra += d["skill"];
            if (damage.motionType == Characters.Damage.MotionType.Dash) extra += d["dash"]; if (damage.motionType == Characters.Damage.MotionType.Item) extra += d["item"];
            if (damage.motionType == Characters.Damage.MotionType.Swap) extra += d["swap"]; if (damage.attackType == Characters.Damage.AttackType.Projectile) extra += d["projectile"];
            if (damage.attackType == Characters.Damage.AttackType.Melee) extra += d["melee"];
            if (damage.key == Characters.CharacterStatus.AttackKeyBleed) extra += d["bleed"];
            if (damage.key == Characters.CharacterStatus.AttackKeyPoison) extra += d["poison"];
            if (damage.key == Characters.CharacterStatus.AttackKeyBurn || damage.key == Characters.CharacterStatus.AttackKeyEmber) extra += d["burn"];
            // Counts as an explosion when the key is a named explosion or when
            // ExplosionRules.depth is positive, so both checks are needed.
            if (ExplosionRules.Named(damage.key) || ExplosionRules.depth > 0) extra += d["explosion"];
            // Exactly one of ground or air always applies, based on the player's grounded state at
            // the time of the hit.
            extra += h.owner.movement.isGrounded ? d["ground"] : d["air"];
            // Scales with health lost. For example, at 25% health, missingHealth=1.8 adds 0.75 ×
            // 1.8 = 1.35.
            extra += (1 - h.owner.health.percent) * d["missingHealth"];
            if (h.owner.health.shield.amount > 0) extra += d["shieldDamage"];
            // With no target, both the frozen/unfrozen terms and the near/far terms are skipped.
            // Near means closer than 3 units, measured between the two transforms.
            if (target != null) { extra += target.status != null && target.status.freezed ? d["frozen"] : d["unfrozen"]; extra += Vector3.Distance(target.transform.position, h.owner.transform.position) < 3 ? d["near"] : d["far"]; }
            // Adds a random value from -0.5 to 2 on every hit, drawn from UnityEngine.Random.
            if (d["gamble"] > 0) extra += Random.Range(-.5f, 2f);
            // Clamped at 0 so a large penalty cannot turn damage negative. For example, Gargoyle
            // on the ground at power 3 gives 1 - 1.2, which is clamped to 0. HeroSkul at power 1
            // gives ×2.5.
            multiplier *= Math.Max(0, 1 + extra * h.Power(Gift.Fate));
        }
    }
}
