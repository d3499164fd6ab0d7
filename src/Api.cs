using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RouteOptimizer
{
    /// <summary>
    /// API for other mods.
    /// </summary>
    public static class Api
    {
        /// <summary>Opens or closes the main window.</summary>
        public static void ToggleWindow()
        {
            // Does nothing while IlsCensus.Enabled is false, so callers need no separate check.
            if (IlsCensus.Enabled) IlsWindow.Toggle();
        }
    }
}
