using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace AirTraffic
{
    internal static class Reflect
    {
        // Patching breaks at load if a method is missing, which would take the whole plugin down over one
        // optional feature — rain, turbulence, AI wind, the open-world hide-and-restore. Look the members
        // up ourselves and skip the feature (once, with a line) when the game no longer has them.
        public static FieldInfo Field(Type type, string name, string feature, Type expected = null)
        {
            FieldInfo field = null;
            // A null type, or a lookup that throws, is treated the same as a missing field and
            // reported.
            try { field = type == null ? null : AccessTools.Field(type, name); }
            catch { field = null; }
            if (field != null && expected != null && !expected.IsAssignableFrom(field.FieldType))
                field = null; // the game's type drifted under an existing name
            if (field == null) Missing(type, name, feature);
            return field;
        }

        // What they missed in a particular install; each (feature, field) once, and nothing else — what
        // works on this install is not logged over and over.
        private static readonly HashSet<string> Reported = new HashSet<string>();

        // What they wanted to see, the field we couldn't find.
        public static void Missing(Type type, string name, string feature)
        {
            // A null type adds nothing to the key, so such failures share one entry per feature
            // and name.
            string key = feature + "|" + (type?.Name) + "." + name;
            Report(key, "Air Traffic: the game no longer has " + (type?.Name ?? "?") + "." + name +
                        " (a game update?); " + feature + " is off. Everything else works.");
        }

        // Once, not every second — a wanted-but-missing member shouldn't say so with every frame.
        private static void Report(string key, string message)
        {
            // HashSet.Add returns false for a key already present, which is what stops repeats.
            if (!Reported.Add(key)) return;
            Plugin.Log?.LogWarning(message);
        }

        public static T Get<T>(object target, string name, string feature)
        {
            if (target == null) return default;
            var f = Field(target.GetType(), name, feature);
            if (f == null) return default;
            // A value of another type quietly becomes default and is not reported. Only a read
            // that throws is.
            try { return f.GetValue(target) is T v ? v : default; }
            catch (Exception e)
            {
                // Same cause as the rest of this file — the game's field has gone under what we thought
                // it was. Say so, once, instead of leaving the feature silently off.
                Report(feature, "Air Traffic: couldn't read " + target.GetType().Name + "." + name +
                               " (" + e.Message + "); " + feature + " is off.");
                return default;
            }
        }
    }
}
