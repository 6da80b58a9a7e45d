using Enviro;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Valdaren.Shared;

/*
    One accessor for the Enviro sky manager. It reads the private `_instance` field first; if
    that field is missing or can't be read, it warns once and falls back to the public
    `instance` property, looked up at most every five seconds while it stays null.
*/
internal static class EnviroAccess
{
    private static readonly FieldInfo InstanceField = AccessTools.Field(typeof(EnviroManager), "_instance");

    private static EnviroManager _publicManager;
    private static float _nextPublicLookup;
    private static bool _fieldWarned;

    public static EnviroManager Manager
    {
        get
        {
            if (InstanceField != null)
            {
                try
                {
                    // A readable field is the answer even when it holds null. Only a missing field
                    // or a throwing read reaches the fallback below.
                    return InstanceField.GetValue(null) as EnviroManager;
                }
                catch (Exception)
                {
                    // fall through to the public property
                }
            }

            if (!_fieldWarned)
            {
                _fieldWarned = true;
                SharedLog.Source.LogWarning("EnviroManager._instance not found in this version of the game; looking the sky system up through its public property instead.");
            }

            // Unity's object test treats a destroyed manager as false, so a torn-down sky system
            // triggers a new lookup.
            if (_publicManager)
                return _publicManager;
            if (Time.unscaledTime < _nextPublicLookup)
                return null;

            // This is set before the call, so a null or throwing lookup also waits five seconds.
            // Unscaled time keeps retries going while the game is paused.
            _nextPublicLookup = Time.unscaledTime + 5f;
            try { _publicManager = EnviroManager.instance; }
            catch (Exception) { _publicManager = null; }
            return _publicManager;
        }
    }
}
