/*
 * Shared helpers for the VisEquipment patches: a log source named VisEqSafeSetup, and reflection
 * accessors that find an instance field of any visibility by walking from a type up through its
 * base classes.
 */
#nullable enable
using System;
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy
{
    internal static class VES_Log
    {
        private static readonly BepInEx.Logging.ManualLogSource _log =
            BepInEx.Logging.Logger.CreateLogSource("VisEqSafeSetup");
        public static void Info(string s) => _log.LogInfo(s);
        public static void Warn(string s) => _log.LogWarning(s);
        public static void Err(string s) => _log.LogError(s);
    }

    internal static class VES_Ref
    {
        public static System.Reflection.FieldInfo? FindField(Type t, string name)
        {
            // The loop ends when BaseType returns null above object, so an undeclared name gives
            // null.
            while (t != null)
            {
                var field = t.GetField(name,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                if (field != null) return field;
                t = t.BaseType!;
            }
            return null;
        }

        public static object? GetField(object obj, string name)
        {
            // Returns null for a null object or for a field that no level of the type declares.
            if (obj == null) return null;
            return FindField(obj.GetType(), name)?.GetValue(obj);
        }

        public static void SetField(object obj, string name, object? value)
        {
            // Does nothing when the object is null or the field is not found.
            if (obj == null) return;
            FindField(obj.GetType(), name)?.SetValue(obj, value);
        }
    }

}
