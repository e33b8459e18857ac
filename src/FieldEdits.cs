/*
 * Records reflective field writes so they can be undone, and walks game objects to scale their
 * timing and damage numbers. Set stores each field's original value before writing, and Restore
 * writes those values back. Tune starts a recursive Walk that scales float and double fields by
 * name, scales stat values, and descends into lists, arrays, abilities and trigger fields. The
 * visited set lasts across Tune calls until Restore clears it, so an object reached twice is
 * scaled only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Statuses;
using Characters.Operations;
using Characters.Gear;
using Characters.Gear.Weapons;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Player;
using Data;
using UnityEngine;

namespace FanDarkAbilities
{
    internal sealed class FieldEdits
    {
        /// <summary>
        /// Entries are kept in write order. Restore walks them backwards, so when one field was set
        /// twice, the first original is the last value written.
        /// </summary>
        private readonly List<Entry> changes = new List<Entry>();
        /// <summary>
        /// Emptied only by Restore, so a second Tune before Restore skips every object already
        /// reached instead of scaling it again.
        /// </summary>
        private readonly HashSet<object> visited = new HashSet<object>();

        private sealed class Entry { public object obj; public FieldInfo field; public object original; }

        public void Restore()
        {
            for (int i = changes.Count - 1; i >= 0; i--)
            {
                Entry entry = changes[i];
                UnityEngine.Object holder = entry.obj as UnityEngine.Object;
                // For plain objects the cast gives null and the write goes ahead; for Unity
                // objects the implicit bool check skips holders that have been destroyed.
                if (ReferenceEquals(holder, null) || holder)
                    entry.field.SetValue(entry.obj, entry.original);
            }
            changes.Clear();
            visited.Clear();
        }

        public void Set(object obj, FieldInfo field, object value)
        {
            // Readonly and static fields are never touched, and a write that changes nothing adds
            // no entry.
            if (field.IsInitOnly || field.IsStatic || Equals(field.GetValue(obj), value))
                return;
            changes.Add(new Entry { obj = obj, field = field, original = field.GetValue(obj) });
            field.SetValue(obj, value);
        }

        public void Tune(object obj, double cooldown, double duration, double power, bool inscription)
        {
            Walk(obj, cooldown, duration, power, 0);
        }

        private void Walk(object obj, double cooldown, double duration, double power, int depth)
        {
            // Stops at depth 5, and visited.Add returns false for an object already seen, which
            // also ends cycles.
            if (obj == null || depth > 5 || !visited.Add(obj))
                return;

            Characters.Stat.Values values = obj as Characters.Stat.Values;
            if (values != null)
            {
                foreach (Characters.Stat.Value value in values.values)
                    Walk(value, cooldown, duration, power, depth + 1);
                return;
            }

            Characters.Stat.Value stat = obj as Characters.Stat.Value;
            if (stat != null)
            {
                // A power of 1 leaves stats unchanged and records nothing.
                if (power == 1) return;
                // Scales the distance from the neutral value: a percent stat of 1.2 with power 2
                // becomes 1 + 0.2 × 2 = 1.4, and an additive stat of 10 becomes 20.
                double neutral = stat.categoryIndex == Characters.Stat.Category.Percent.index ? 1 : 0;
                Set(stat, AccessTools.Field(typeof(Characters.Stat.Value), "value"),
                    neutral + (stat.value - neutral) * power);
                return;
            }

            System.Collections.IEnumerable enumerable = obj as System.Collections.IEnumerable;
            // Strings are excluded because they enumerate as characters.
            if (enumerable != null && !(obj is string))
            {
                foreach (object item in enumerable) Walk(item, cooldown, duration, power, depth + 1);
                return;
            }

            Type type = obj.GetType();
            // Only types from the game's own assembly are opened, which keeps the walk out of
            // Unity and system types.
            if (type.Assembly != typeof(Characters.Character).Assembly || type.IsEnum)
                return;

            List<FieldInfo> own = AccessTools.GetDeclaredFields(type);
            // Fields come from the type and its direct base type only; deeper ancestors are not
            // read.
            List<FieldInfo> inherited = type.BaseType == null
                ? new List<FieldInfo>()
                : AccessTools.GetDeclaredFields(type.BaseType);
            foreach (FieldInfo field in own.Concat(inherited))
            {
                if (field.IsStatic || field.IsInitOnly) continue;
                bool exposed = field.IsPublic
                    || System.Attribute.IsDefined(field, typeof(UnityEngine.SerializeField));
                if (!exposed) continue;

                string name = field.Name.ToLowerInvariant();
                object value = field.GetValue(obj);

                if (value is float || value is double)
                {
                    double raw = Convert.ToDouble(value);
                    double factor = 1;
                    // Cooldown and interval are tested first, so a field named like
                    // "cooldownDuration" gets the cooldown factor. A duration of 4 with factor 0.5
                    // becomes 2.
                    if (name.Contains("cooldown") || name.Contains("interval")) factor = cooldown;
                    else if (name.Contains("duration")) factor = duration;
                    else if (name.Contains("damage") && (name.Contains("multiplier") || name.Contains("amount") || name.Contains("ratio"))) factor = power;
                    // Zero and negative values are left alone.
                    if (factor != 1 && raw > 0)
                        Set(obj, field, field.FieldType == typeof(float) ? (object)(float)(raw * factor) : (object)(raw * factor));
                }
                else if (value is Characters.Stat.Values || value is Characters.Stat.Value
                         || value is System.Collections.IList || value is Characters.Abilities.IAbility
                         || name == "_ability" || name == "_trigger")
                {
                    Walk(value, cooldown, duration, power, depth + 1);
                }
            }
        }
    }
}
