/*
 * A Harmony prefix and finalizer around UIUtil.GetEventSystemRaycastResults make it return an
 * empty result list when no EventSystem exists or when the call throws a NullReferenceException.
 * The file also declares IgnoresAccessChecksToAttribute for use at assembly level.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>
    /// Game's UIUtil.GetEventSystemRaycastResults can NRE if EventSystem.current
    /// was destroyed after opening the customizer from the pause menu.
    /// </summary>
    [HarmonyPatch(typeof(UIUtil), "GetEventSystemRaycastResults")]
    internal static class UIUtilGetEventSystemRaycastResultsPatch
    {
        private static bool Prefix(ref List<RaycastResult> __result)
        {
            // Called before the null check, so any repair it makes is seen there.
            PauseMenuInputGuard.EnsureEventSystemHealthy();

            if (EventSystem.current == null)
            {
                __result = new List<RaycastResult>();
                // Returning false skips the original method, with the empty list as its result.
                return false;
            }

            return true;
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, ref List<RaycastResult> __result)
        {
            // Only NullReferenceException is swallowed, with an empty list if no result was set;
            // any other exception is rethrown by returning it.
            if (__exception is NullReferenceException)
            {
                if (__result == null)
                    __result = new List<RaycastResult>();
                return null;
            }

            return __exception;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// AllowMultiple lets one assembly name several target assemblies.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Assembly,
        AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
