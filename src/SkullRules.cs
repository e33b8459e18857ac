/*
 * Gives each playable form its own extra behaviour while the Destiny gift is held, and applies
 * Fate design costs, stuns, heals and revives while Fate is held. A per-host SkullState holds the
 * form family, timers, counters and every field edit made to native abilities. Apply must run
 * first to set the family, because every later hook reads it. The host calls Stats, Tick, Action,
 * Damage, Gave, Killed, Block, Incoming, Swap and Lethal; each passes the event on to FateSpecial
 * and, in Stats and Damage, to FateDesign before adding its own effects. Cleanup undoes edits and
 * invulnerability and drops the state; Save and Load carry revive counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Actions;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Data;
using HarmonyLib;
using UnityEngine;
namespace FanDarkAbilities
{
    internal static class SkullRules
    {
        // the weapon's name decides the family; these families cover the vanilla skull ranges
        private static readonly string[][] families=new[]{new[]{"Sword","skeleton_sword"},new[]{"Ent","ent"},new[]{"Monkey","stonemonkey","stone_monkey"},new[]{"Mage","wizard","mage"},
        new[]{"Slave","slave","spartacus","spartan"},new[]{"Mummy","mummy"},new[]{"Gargoyle","gargoyle"},new[]{"Frost","frost","ice","glacialskull"},new[]{"Minotaur","minotaur"},new[]{"Hunter","hunter","skeleton_bow"},
        new[]{"Genie","genie"},new[]{"Ghoul","ghoul"},new[]{"Rockstar","rockstar"},new[]{"Ninja","ninja"},new[]{"DarkPaladin","darkpaladin","dark_paladin"},new[]{"LivingArmor","livingarmor","living_armor"},
        new[]{"Prisoner","prisoner"},new[]{"Ascetic","ascetic","hercules"},new[]{"Reaper","grimreaper","grim_reaper"},new[]{"Champion","fighter","champion"},new[]{"Yaksha","yaksha"},new[]{"Archlich","archlich"},
        new[]{"DavyJones","davyjones","davy_jones"},new[]{"Skul","skul","littlebone"},new[]{"Warrior","warrior"},new[]{"Shield","skeleton_shield"},new[]{"Spear","skeleton_pike","skeleton_spear"},new[]{"Thief","thief"},
        new[]{"Werewolf","werewolf"},new[]{"Alchemist","alchemist"},new[]{"Recruit","recruit","carleon"},new[]{"Bomber","bomber","skeleton_bomb","bombskul"},new[]{"Clown","clown"},new[]{"Water","water","aquaskull"},
        new[]{"Samurai","samurai"},new[]{"Berserker","berserker"},new[]{"Rider","rider","ghostrider"},new[]{"Predator","predator"},new[]{"King","kingarthur","king_arthur"},new[]{"Gambler","gambler"},new[]{"Aladdin","aladdin"},
        new[]{"Viking","viking","thor"},new[]{"Warlock","highwarlock"},new[]{"GraveDigger","gravedigger"},new[]{"Dominator","dominator"},new[]{"GuanYu","guanyu"},new[]{"ChiefGuard","chiefguard"},new[]{"Dracula","dracula"},
        new[]{"PlagueDoctor","plaguedoctor"},new[]{"Harpy","harpy"},new[]{"Slime","slime_head"},new[]{"Balrog","balrog_head"},new[]{"HeroSkul","heroskul"},new[]{"Unknown"}};
        /// <summary>
        /// Entries are created lazily by State and removed only by Cleanup, so a host that is never
        /// cleaned up keeps its state.
        /// </summary>
        private static readonly Dictionary<EffectHost, SkullState> states=new Dictionary<EffectHost, SkullState>();

        /// <summary>
        /// All time fields are compared against h.time. Counters only grow while Destiny is held,
        /// because the hooks that bump them return early without it.
        /// </summary>
        internal sealed class SkullState
        {
            public string family="Unknown";
            /// <summary>
            /// air counts seconds spent airborne and is reset to 0 on ground. nextTick and
            /// nextNative are the earliest times of the next 1 s effect pass and the next 0.5 s
            /// native tuning pass.
            /// </summary>
            public float skillUntil,air,invincibleUntil,blockUntil,nextTick,nextNative;
            /// <summary>
            /// mummyLives is the only counter that Save persists. blocks, basics and dashes are
            /// compared with modulo 3.
            /// </summary>
            public int blocks,basics,dashes,grabs,mummyLives;
            /// <summary>
            /// Time of the last dash. A gap of more than 1 s restarts the dash chain count.
            /// </summary>
            public float comboAt;
            /// <summary>
            /// Original radius of each collider, recorded the first time TuneNative scales it. Each
            /// pass scales from this value, so the growth never compounds.
            /// </summary>
            public readonly Dictionary<CircleCollider2D,float> radii=new Dictionary<CircleCollider2D, float>();
            public readonly FieldEdits edits=new FieldEdits();
        }
        /// <summary>
        /// Always returns a state, creating and storing one on first use.
        /// </summary>
        internal static SkullState State(EffectHost h){SkullState s; if(!states.TryGetValue(h,out s)){s=new SkullState();states[h]=s;}return s;}
        public static string Family(Weapon w){if(w==null)return "Unknown";return FamilyName(w.name);}
        public static string FamilyName(string name)
        {
            string n=name.ToLowerInvariant();
            // The match is an ordinal prefix test on the lowercased name, so row order matters.
            // For example "Thor_3" lowercases to "thor_3" and returns "Viking". A name that starts
            // with "ice" returns "Frost".
            foreach(string[] row in families)for(int i=1;i<row.Length;i++)if(n.StartsWith(row[i],StringComparison.Ordinal))return row[0];
            return "Unknown";
        }
        /// <summary>
        /// The family is refreshed only here. Until Apply runs again after a weapon change, all
        /// hooks keep using the previous family.
        /// </summary>
        public static void Apply(EffectHost h){State(h).family=Family(h.owner.playerComponents.inventory.weapon.polymorphOrCurrent);FateSpecial.Sync(h);}
        /// <summary>
        /// Walks every non-null weapon, including inactive child components. It reads each
        /// component's baseAbility property by reflection and keeps the values whose runtime type
        /// name equals type. The HashSet collapses the case where several components share one
        /// ability object.
        /// </summary>
        public static IEnumerable<object> Native(EffectHost h,string type){HashSet<object> seen=new HashSet<object>();foreach(Weapon w in h.owner.playerComponents.inventory.weapon.weapons.Where(w=>w!=null))foreach(MonoBehaviour m in w.GetComponentsInChildren<MonoBehaviour>(true)){if(m==null)continue;PropertyInfo ba=AccessTools.Property(m.GetType(),"baseAbility");if(ba==null)continue;object v=ba.GetValue(m,null);if(v!=null&&v.GetType().Name==type)seen.Add(v);}return seen;}
        /// <summary>
        /// Tries a field first and then a property, including non-public members. It returns null
        /// when neither exists, and callers cast with as and skip the null.
        /// </summary>
        private static object Get(object o,string name){FieldInfo f=AccessTools.Field(o.GetType(),name);if(f!=null)return f.GetValue(o);PropertyInfo p=AccessTools.Property(o.GetType(),name);return p==null?null:p.GetValue(o,null);}
        /// <summary>
        /// Only float and double fields change. A missing field or any other type is a silent
        /// no-op. Writes go through s.edits, which TuneNative restores before each pass and Cleanup
        /// restores on teardown.
        /// </summary>
        private static void MultiplyField(SkullState s,object obj,string field,double multiplier)
        {
            FieldInfo f=AccessTools.Field(obj.GetType(),field);
            if(f==null)return;
            object cur=f.GetValue(obj);
            if(cur is float)s.edits.Set(obj,f,(float)((float)cur*multiplier));
            else if(cur is double)s.edits.Set(obj,f,(double)cur*multiplier);
        }
        public static void Stats(EffectHost h,List<Stat.Value> values)
        {
            SkullState s=State(h);
            string fam=s.family;
            if(h.Has(Gift.Destiny))
            {
                if(fam=="Mage")values.Add(new Stat.Value(Stat.Category.PercentPoint,Stat.Kind.BasicAttackSpeed,h.Scale(Gift.Destiny,0.5)));
                // Crit grows by 0.05 per airborne second before scaling, capped at 0.5. At 4 s in
                // the air it is 0.2, and after 10 s it stays at 0.5.
                if(fam=="Gargoyle")values.Add(new Stat.Value(Stat.Category.PercentPoint,Stat.Kind.CriticalChance,h.Scale(Gift.Destiny,Math.Min(0.5,s.air*0.05))));
                // The bonus rises as health falls. At 30% health it is 0.7, and at full health it
                // is 0.
                if(fam=="Berserker")values.Add(new Stat.Value(Stat.Category.PercentPoint,Stat.Kind.PhysicalAttackDamage,h.Scale(Gift.Destiny,1-h.owner.health.percent)));
                if(fam=="Rider")values.Add(new Stat.Value(Stat.Category.PercentPoint,Stat.Kind.MovementSpeed,h.Scale(Gift.Destiny,0.3)));
                if(fam=="Warrior")values.Add(new Stat.Value(Stat.Category.PercentPoint,Stat.Kind.ChargingSpeed,h.Scale(Gift.Destiny,0.35)));
                // One point of the bonus per 100 shield, capped at 1. A 50 shield gives 0.5.
                if(fam=="Shield")values.Add(new Stat.Value(Stat.Category.PercentPoint,Stat.Kind.PhysicalAttackDamage,h.Scale(Gift.Destiny,Math.Min(1,h.owner.health.shield.amount/100.0))));
                if(fam=="Warlock")values.Add(new Stat.Value(Stat.Category.PercentPoint,Stat.Kind.ChargingSpeed,h.Scale(Gift.Destiny,0.4)));
                if(fam=="Harpy"&&!h.owner.movement.isGrounded)values.Add(new Stat.Value(Stat.Category.PercentPoint,Stat.Kind.SkillCooldownSpeed,h.Scale(Gift.Destiny,0.4)));
                if(fam=="Slime")values.Add(new Stat.Value(Stat.Category.PercentPoint,Stat.Kind.TakingHealAmount,h.Scale(Gift.Destiny,0.3)));
                if(fam=="Unknown")values.Add(new Stat.Value(Stat.Category.PercentPoint,Stat.Kind.CriticalChance,h.Scale(Gift.Destiny,0.1)));
            }
            // while shielded, owned Dark Paladin passives add their stats again on non-Paladin hosts
            if(h.Has(Gift.Destiny)&&fam!="DarkPaladin"&&h.owner.health.shield.amount>0)
                foreach(object passive in Native(h,"DarkPaladinPassive"))
                {
                    // Only passives the owner currently holds count. A Dark Paladin weapon carried
                    // but not active adds nothing.
                    if(!(passive is IAbility&&h.owner.ability.Contains((IAbility)passive)))continue;
                    Stat.Values owned=Get(passive,"_stat") as Stat.Values;
                    if(owned==null) continue;
                    foreach(Stat.Value v in owned.values)
                    {
                        double m=v.value;
                        // Percent values are remapped as 2-1/m, with values near zero treated as
                        // 1. So 1.25 becomes 1.2, and 0.5 becomes 0.
                        if(v.categoryIndex==Stat.Category.Percent.index)m=Math.Abs(m)<0.0001?1:2-1/m;
                        values.Add(new Stat.Value(v.categoryIndex,v.kindIndex,m));
                    }
                }
            FateDesign.Stats(h,values);
        }
        public static void Tick(EffectHost h,float dt)
        {
            FateSpecial.Tick(h,dt);
            SkullState st=State(h);
            // Grounded resets the airborne timer. Otherwise dt accumulates each tick.
            st.air=h.owner.movement.isGrounded?0:st.air+dt;
            // Invulnerability keyed to this state is dropped every tick and re-attached only while
            // a condition still holds, so it ends on the first tick after the condition lapses.
            h.owner.invulnerable.Detach(st);
            // Two conditions attach invulnerability. The first is a running Skill action on a
            // Champion with Destiny. The second is the invincibleUntil window, which Lethal and
            // the Slave block effect set and which applies whatever gifts are held.
            if(h.Has(Gift.Destiny)&&st.family=="Champion"&&h.owner.runningMotion!=null&&h.owner.runningMotion.action!=null&&h.owner.runningMotion.action.type==Characters.Actions.Action.Type.Skill||h.time<st.invincibleUntil)h.owner.invulnerable.Attach(st);
            // The Living Armor gauge gains 5 per second scaled by Destiny power, added every tick.
            if(h.Has(Gift.Destiny)&&st.family=="LivingArmor")foreach(object passive in Native(h,"LivingArmorPassive")){ValueGauge g=Get(passive,"_gauge") as ValueGauge;if(g!=null)g.Add(5*dt*(float)h.Power(Gift.Destiny));}
            if(h.Has(Gift.Destiny)&&h.time>=st.nextTick)
            {
                // Once-per-second effects. At 1 s cadence the Frost strike deals 4×power true
                // damage per second to each frozen enemy.
                st.nextTick=h.time+1;
                if(st.family=="Frost")foreach(Character e in h.Enemies().Where(e=>e.status!=null&&e.status.freezed))h.Strike(e,4*h.Power(Gift.Destiny),"FrozenDestiny",false,Characters.Damage.AttackType.True);
                if(st.family=="DavyJones"&&h.Ready("DavyDestiny",8))h.Burst(h.owner.transform.position,4,28*h.Power(Gift.Destiny),"DavyTentacle",false);
            }
            // Native tuning runs at most every 0.5 s, because it walks weapon components by
            // reflection.
            if(h.time>=st.nextNative){st.nextNative=h.time+0.5f;TuneNative(h,st);}
        }
        private static void TuneNative(EffectHost h,SkullState s)
        {
            // Every pass starts by undoing the previous pass's field edits and radii. Without
            // Destiny, the early return below leaves everything at its original values.
            s.edits.Restore();
            foreach(KeyValuePair<CircleCollider2D,float> radius in s.radii)if(radius.Key)radius.Key.radius=radius.Value;
            if(!h.Has(Gift.Destiny))return;
            // Mana charging is multiplied by 1+4×power, so power 1 gives 5×.
            if(s.family=="Mage")foreach(object w in Native(h,"WizardPassive"))MultiplyField(s,w,"_baseManaChargingSpeed",1+4*h.Power(Gift.Destiny));
            // The summon cooldown is divided by the final AttackSpeed stat, so faster attacks
            // summon sooner. The 0.1 floor caps the factor at 10.
            if(s.family=="Rockstar")foreach(object r in Native(h,"RockstarPassive"))MultiplyField(s,r,"_summonCooldown",1/Math.Max(0.1,h.owner.stat.GetFinal(Stat.Kind.AttackSpeed)));
            if(s.family=="Ent")
            {
                Weapon w=h.owner.playerComponents.inventory.weapon.polymorphOrCurrent;
                // Applies half of the cooldown-speed bonus, scaled by power, as an inverse rate.
                // With cooldown speed 1.4 and power 1 the result is 1/(1+0.4×0.5), about 0.83. The
                // 0.1 floor caps the rate at 10.
                double rate=1.0/Math.Max(0.1,1+(h.owner.stat.GetSkillCooldownSpeed()-1)*0.5*h.Power(Gift.Destiny));
                foreach(Characters.Abilities.Triggers.TriggerComponent t in w.GetComponentsInChildren<Characters.Abilities.Triggers.TriggerComponent>(true))s.edits.Tune(t,rate,1,1,false);
            }
            if(s.family=="Yaksha")
                foreach(Characters.Abilities.Weapons.Yaksha.YakshaHome home in UnityEngine.Object.FindObjectsOfType<Characters.Abilities.Weapons.Yaksha.YakshaHome>())
                    foreach(string field in new[]{"_enterBoundary","_exitBoundary"})
                    {
                        CircleCollider2D c=Get(home,field) as CircleCollider2D;
                        if(c==null)continue;
                        if(!s.radii.ContainsKey(c))s.radii[c]=c.radius;
                        // Radius is the recorded original ×(1+0.25×power), so power 1 gives +25%.
                        c.radius=s.radii[c]*(1+0.25f*(float)h.Power(Gift.Destiny));
                    }
        }

        public static void Action(EffectHost h,Characters.Actions.Action a)
        {
            FateSpecial.Action(h,a);
            SkullState s=State(h);
            if(h.Has(Gift.Fate))
            {
                FateDesign d=FateDesign.For(h);
                // Fate health costs apply whether or not Destiny is held, and they run before the
                // Destiny early return.
                if(a.type==Characters.Actions.Action.Type.Skill&&d["skillCost"]>0)h.owner.health.TakeHealth(d["skillCost"]*h.Power(Gift.Fate));
                if(a.type==Characters.Actions.Action.Type.Dash&&d["dashCost"]>0)h.owner.health.TakeHealth(d["dashCost"]*h.Power(Gift.Fate));
            }
            if(!h.Has(Gift.Destiny))return;
            if(a.type==Characters.Actions.Action.Type.Skill)s.skillUntil=h.time+2;
            // Every third basic attack on Genie opens a 0.75 s window in which Incoming nulls
            // damage.
            if(a.type==Characters.Actions.Action.Type.Basic){s.basics++;if(s.family=="Genie"&&s.basics%3==0)s.blockUntil=h.time+0.75f;}
            if(a.type==Characters.Actions.Action.Type.Dash)
            {
                // The count restarts when more than 1 s has passed since the previous dash, so it
                // counts dashes in a quick chain.
                if(h.time-s.comboAt>1)s.dashes=0; s.comboAt=h.time; s.dashes++;
                // On every third chained dash, 12 shurikens fire in 30° steps (π/6) for a full
                // ring.
                if(s.family=="Ninja"&&s.dashes%3==0)for(int i=0;i<12;i++){float ang=i*(float)Math.PI/6;FanEffect.Projectile(h,h.owner.collider.bounds.center,new Vector2(Mathf.Cos(ang),Mathf.Sin(ang)),9,8*h.Power(Gift.Destiny),"Shuriken",Color.gray);}
                if(s.family=="Werewolf")h.owner.stat.AttachTimedValues(new Stat.Values(new Stat.Value(Stat.Category.PercentPoint,Stat.Kind.BasicAttackSpeed,0.3*h.Power(Gift.Destiny))),2,null);
            }
            if(a.type==Characters.Actions.Action.Type.Skill)
            {
                // A Skul skill refills every dash action to its maximum stacks.
                if(s.family=="Skul")foreach(Characters.Actions.Action sub in h.owner.actions.Where(d=>d.type==Characters.Actions.Action.Type.Dash)){if(sub.cooldown!=null)sub.cooldown.stacks=sub.cooldown.maxStack;}
                if(s.family=="Water")FanEffect.Zone(h,h.owner.transform.position,2,3,4*h.Power(Gift.Destiny),"WaterDestiny",Color.blue);
                if(s.family=="Recruit")FanEffect.Orb(h,h.owner.transform.position,4,10*h.Power(Gift.Destiny),"RecruitDestiny",Color.yellow);
                // Chance of 0.25×power to refund one stack of the skill just used, capped at
                // maxStack.
                if(s.family=="King"&&UnityEngine.Random.value<0.25*h.Power(Gift.Destiny))a.cooldown.stacks=Math.Min(a.cooldown.maxStack,a.cooldown.stacks+1);
            }
        }
        public static void Damage(EffectHost h,Character target,ref Damage d,ref double multiplier)
        {
            // Fate design and special modifiers adjust d and the multiplier before the Destiny
            // family bonuses multiply in.
            FateDesign.Damage(h,target,ref d,ref multiplier);
            FateSpecial.Damage(h,target,ref d,ref multiplier);
            if(!h.Has(Gift.Destiny))return;
            SkullState s=State(h);
            // Applies only when exactly one enemy is present.
            if(s.family=="Hunter"&&h.Enemies().Length==1)d.criticalDamageMultiplier*=1+h.Scale(Gift.Destiny,0.35);
            if(s.family=="Spear"&&d.motionType==Characters.Damage.MotionType.Dash)multiplier*=1+h.Scale(Gift.Destiny,0.4);
            if(s.family=="Samurai"&&target!=null&&target.status!=null&&target.status.wounded)d.SetGuaranteedCritical(int.MinValue,true);
            // Matches any damage key containing "explos", case-insensitively.
            if(s.family=="Bomber"&&d.key.ToLowerInvariant().Contains("explos"))multiplier*=1+h.Scale(Gift.Destiny,0.3);
            if(s.family=="HeroSkul")if(h.Enemies().Any(e=>e.type==Character.Type.Boss))multiplier*=1+h.Scale(Gift.Destiny,0.4);
            if(s.family=="PlagueDoctor"&&target!=null&&target.status!=null&&target.status.poisoned)multiplier*=1+h.Scale(Gift.Destiny,0.3);
            if(s.family=="Dominator"&&h.time<s.skillUntil&&d.motionType==Characters.Damage.MotionType.Basic)multiplier*=1+h.Scale(Gift.Destiny,0.3);
            // A 0.2×power chance to triple the damage multiplier.
            if(s.family=="Gambler"&&UnityEngine.Random.value<0.2*h.Power(Gift.Destiny))multiplier*=3;
        }
        public static void Gave(EffectHost h,Character target,Damage d,double dealt)
        {
            FateSpecial.Gave(h,target,d);
            if(h.Has(Gift.Fate)&&d.motionType!=Characters.Damage.MotionType.Resurrection&&!target.health.dead&&UnityEngine.Random.value<FateDesign.For(h)["stun"]*h.Power(Gift.Fate))h.Status(target,CharacterStatus.Kind.Stun);
            // Resurrection-motion damage and hits on targets already dead trigger no Destiny
            // on-hit effects.
            if(!h.Has(Gift.Destiny)||d.motionType==Characters.Damage.MotionType.Resurrection||target.health.dead)return;
            SkullState s=State(h);
            // Burn can proc only from basic attacks within the skill window that Action (2 s) or
            // Swap (5 s) sets.
            if(s.family=="Sword"&&h.time<s.skillUntil&&d.motionType==Characters.Damage.MotionType.Basic&&UnityEngine.Random.value<h.Scale(Gift.Destiny,0.5))h.Status(target,CharacterStatus.Kind.Burn);
            if(s.family=="Minotaur"&&UnityEngine.Random.value<h.Scale(Gift.Destiny,0.08))h.Status(target,CharacterStatus.Kind.Stun);
            if(s.family=="Gargoyle"&&!h.owner.movement.isGrounded&&d.critical)h.Strike(target,6*h.Power(Gift.Destiny),"Gargoyle",false,Characters.Damage.AttackType.True);
            if(s.family=="Alchemist"&&d.motionType==Characters.Damage.MotionType.Skill&&UnityEngine.Random.value<h.Scale(Gift.Destiny,0.2))h.Status(target,CharacterStatus.Kind.Poison);
            if(s.family=="Clown"&&d.critical&&h.Ready("Clown",0.3f))h.Strike(target,5*h.Power(Gift.Destiny),"ClownKnife",false,Characters.Damage.AttackType.Override);
            // Every Champion hit adds 15×power to the native Fighter gauge.
            if(s.family=="Champion")foreach(object passive in Native(h,"FighterPassive")){ValueGauge g=Get(passive,"_gauge") as ValueGauge;if(g!=null)g.Add(15*(float)h.Power(Gift.Destiny));}
            if(s.family=="GuanYu"&&d.motionType==Characters.Damage.MotionType.Skill&&h.Ready("GuanYu",2))h.Strike(target,20*h.Power(Gift.Destiny),"GuanYuBlade",false,Characters.Damage.AttackType.True);
            if(s.family=="Dracula"&&d.critical&&h.Ready("Dracula",0.5f))h.owner.health.Heal(h.Power(Gift.Destiny),true);
            if(s.family=="Slime"||s.family=="PlagueDoctor")if(UnityEngine.Random.value<0.15*h.Power(Gift.Destiny))h.Status(target,CharacterStatus.Kind.Poison);
            if(s.family=="Balrog"&&UnityEngine.Random.value<0.3*h.Power(Gift.Destiny))h.Status(target,CharacterStatus.Kind.Wound);
            if(s.family=="Aladdin"&&h.Ready("AladdinGold",1))GameData.Currency.gold.Earn(3*h.Power(Gift.Destiny));
            if(s.family=="Viking"&&d.motionType==Characters.Damage.MotionType.Skill)h.Status(target,CharacterStatus.Kind.Freeze);
        }
        public static void Killed(EffectHost h,Character target)
        {
            FateSpecial.Killed(h,target);
            // The Fate kill heal and the skill-cooldown cut apply only when the design values are
            // positive. The cut is a percentage of each skill action that has a cooldown timer.
            if(h.Has(Gift.Fate)){FateDesign d=FateDesign.For(h);if(d["killHeal"]>0)h.owner.health.Heal(d["killHeal"]*h.Power(Gift.Fate),true);if(d["killCooldown"]>0)foreach(Characters.Actions.Action a in h.owner.actions.Where(a=>a.type==Characters.Actions.Action.Type.Skill&&a.cooldown.time!=null))a.cooldown.time.ReduceCooldownPercent((float)(d["killCooldown"]*h.Power(Gift.Fate)));}
            if(!h.Has(Gift.Destiny))return;
            SkullState s=State(h);
            if(s.family=="Reaper"&&target.type==Character.Type.Boss)
                foreach(object r in Native(h,"GrimReaperPassive")){PropertyInfo stack=AccessTools.Property(r.GetType(),"stack");if(stack!=null)stack.SetValue(r,(int)stack.GetValue(r,null)+(int)(44*h.Power(Gift.Destiny)),null);}
            if(s.family=="GraveDigger")FanEffect.Orb(h,target.transform.position,4,10*h.Power(Gift.Destiny),"Ghost",Color.magenta);
            if(s.family=="Thief")GameData.Currency.gold.Earn(5*h.Power(Gift.Destiny));
            // Each kill cuts skill cooldowns by 3%×power.
            if(s.family=="Predator")foreach(Characters.Actions.Action a in h.owner.actions.Where(a=>a.type==Characters.Actions.Action.Type.Skill&&a.cooldown.time!=null))a.cooldown.time.ReduceCooldownPercent(0.03f*(float)h.Power(Gift.Destiny));
        }
        public static void Block(EffectHost h)
        {
            FateSpecial.Block(h);
            SkullState s=State(h);
            if(!h.Has(Gift.Destiny))return;
            if(s.family=="ChiefGuard"&&h.Ready("ChiefGuard",3))h.owner.health.shield.Add(s,10*(float)h.Power(Gift.Destiny),null);
            // Every third block grants 3 s of invulnerability through invincibleUntil, which Tick
            // then applies, plus ×(1+0.25×power) physical damage for 3 s.
            if(s.family=="Slave"&&(++s.blocks)%3==0){s.invincibleUntil=h.time+3;h.owner.stat.AttachTimedValues(new Stat.Values(new Stat.Value(Stat.Category.Percent,Stat.Kind.PhysicalAttackDamage,1+0.25*h.Power(Gift.Destiny))),3,null);}
        }
        public static void Incoming(EffectHost h,ref Damage d)
        {
            FateSpecial.Incoming(h,ref d);
            if(h.Has(Gift.Fate))
            {
                FateDesign f=FateDesign.For(h);
                // The factor is 1+power×(incoming plus an extra term that applies only when shield
                // is 0 or less), floored at 0 so damage is never negative. With incoming -0.2,
                // unshielded 0.1, power 1 and no shield, the factor is 0.9.
                d.multiplier*=Math.Max(0,1+h.Power(Gift.Fate)*(f["incoming"]+(h.owner.health.shield.amount<=0?f["unshieldedIncoming"]:0)));
            }
            SkullState s=State(h);
            // Inside the Genie window set by Action, the hit is nulled and reported as a block.
            if(h.Has(Gift.Destiny)&&s.family=="Genie"&&h.time<s.blockUntil){d.@null=true;h.Blocked();}
        }
        public static void Applied(EffectHost h,Character target,CharacterStatus.ApplyInfo info){}
        public static void Swap(EffectHost h)
        {
            FateSpecial.Swap(h);
            SkullState s=State(h);
            // The Fate swap health cost applies before the Destiny check, like the action costs.
            if(h.Has(Gift.Fate)&&FateDesign.For(h)["swapCost"]>0)h.owner.health.TakeHealth(FateDesign.For(h)["swapCost"]*h.Power(Gift.Fate));
            if(!h.Has(Gift.Destiny))return;
            // A swap opens a 5 s skill window for Sword and Dominator, longer than the 2 s a skill
            // use gives.
            s.skillUntil=h.time+5;
            // Archlich cuts the cooldown of each action whose name contains "seal" by 10×power.
            if(s.family=="Archlich")foreach(Characters.Actions.Action a in h.owner.playerComponents.inventory.weapon.polymorphOrCurrent.GetComponentsInChildren<Characters.Actions.Action>(true).Where(a=>a.name.ToLowerInvariant().Contains("seal")))if(a.cooldown.time!=null)a.cooldown.time.ReduceCooldown(10*(float)h.Power(Gift.Destiny));
        }
        public static bool Lethal(EffectHost h,ref double amount)
        {
            // Returning true means the death is prevented. FateSpecial gets the first chance, then
            // the Fate revive, then the Mummy lives.
            if(FateSpecial.Lethal(h,ref amount))return true;
            SkullState s=State(h);
            if(h.Has(Gift.Fate)&&FateDesign.For(h)["revive"]>0&&h.Ready("FateRevive",(float)FateDesign.For(h)["revive"]))
            {
                // Fate revive sets health to 20%×power of maximum, at least 1, and grants 1 s of
                // invulnerability through invincibleUntil.
                h.Revived();amount=0;h.owner.health.SetCurrentHealth(Math.Max(1,h.owner.health.maximumHealth*0.2*h.Power(Gift.Fate)));s.invincibleUntil=h.time+1;return true;
            }
            // Mummy allows at most three revives, counted by mummyLives (0→3). Because Save
            // persists the count, the limit survives a reload.
            if(!h.Has(Gift.Destiny)||s.family!="Mummy"||s.mummyLives>=3)return false;
            s.mummyLives++;h.Revived();
            // Health is set to 10% of maximum with a floor of 1, so maximum 200 gives 20.
            amount=0;h.owner.health.SetCurrentHealth(Math.Max(1,h.owner.health.maximumHealth*0.1));s.invincibleUntil=h.time+1;return true;
        }
        /// <summary>
        /// The format is "lives;special", for example "2;" followed by FateSpecial's own string.
        /// </summary>
        public static string Save(EffectHost h){return State(h).mummyLives+";"+FateSpecial.Save(h);}
        /// <summary>
        /// A non-numeric first part leaves mummyLives unchanged. FateSpecial.Load runs only when a
        /// second part exists.
        /// </summary>
        public static void Load(EffectHost h,string data){string[] p=data.Split(';');int l;if(int.TryParse(p[0],out l))State(h).mummyLives=l;if(p.Length>1)FateSpecial.Load(h,p[1]);}
        /// <summary>
        /// Restores field edits and collider radii, removes this state's invulnerability and forgets
        /// the host. A later call to State starts from a fresh state.
        /// </summary>
        public static void Cleanup(EffectHost h){FateSpecial.Cleanup(h);SkullState s;if(states.TryGetValue(h,out s)){s.edits.Restore();foreach(KeyValuePair<CircleCollider2D,float> radius in s.radii)if(radius.Key)radius.Key.radius=radius.Value;h.owner.invulnerable.Detach(s);states.Remove(h);}}
    }
}
