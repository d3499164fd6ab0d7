/*
 * Connects to another plugin, Dashboard Alarms, at run time: on first use it looks that plugin up
 * in BepInEx's loaded plugins by GUID and binds delegates to public static members of its Api type
 * through reflection. Every public member runs Find first, so the lookup happens only once. A call
 * that throws is logged and returns a fallback value. Members the other plugin lacks leave their
 * delegate null, and the matching call returns its fallback.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RouteOptimizer
{
    /// <summary>
    /// Reaches the Dashboard Alarms mod at run time, if it is installed.
    /// </summary>
    internal static class DashboardAlarmsLink
    {
        private const string Guid = "torrevo.dsp.dashboardalarms";
        /// <summary>
        /// Set before the lookup runs, so a failed or partial lookup is never retried.
        /// </summary>
        private static bool looked;
        private static Type api;
        private static Func<int> alarmCount;
        private static Func<float> bannerBottom;
        private static Func<Vector2, float, Vector2> drawRows;
        private static Func<byte[]> takeLegacy;

        /// <summary>
        /// Needs only drawRows and alarmCount; bannerBottom and takeLegacy may be absent without
        /// changing this.
        /// </summary>
        public static bool Present { get { Find(); return drawRows != null && alarmCount != null; } }
        public static int AlarmCount { get { return Call(alarmCount, 0); } }
        public static float BannerBottomPixels { get { return Call(bannerBottom, 0f); } }
        public static byte[] TakeLegacyIlsData()
        {
            return Call(takeLegacy, null);
        }

        public static Vector2 DrawAlarmRows(Vector2 scroll, float height)
        {
            if (!Present) return scroll;
            try { return drawRows(scroll, height); }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Dashboard Alarms link: " + e.Message);
                // Clearing drawRows turns Present false, so later draws return scroll unchanged.
                // Call, by contrast, keeps its delegate and tries again next time.
                drawRows = null;
                return scroll;
            }
        }

        private static T Call<T>(Func<T> f, T fallback)
        {
            Find();
            if (f == null) return fallback;
            try { return f(); }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Dashboard Alarms link: " + e.Message);
                return fallback;
            }
        }

        private static void Find()
        {
            if (looked) return;
            looked = true;
            try
            {
                // A missing plugin or instance leaves every delegate null.
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out BepInEx.PluginInfo info) || info.Instance == null)
                    return;
                api = info.Instance.GetType().Assembly.GetType("DashboardAlarms.Api");
                if (api == null) return;
                alarmCount = Getter<int>("AlarmCount");
                bannerBottom = Getter<float>("BannerBottomPixels");
                // Matches the exact (Vector2, float) signature; an overload with other parameter
                // types is not bound.
                var draw = api.GetMethod("DrawAlarmRows", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { typeof(Vector2), typeof(float) }, null);
                if (draw != null)
                    drawRows = (Func<Vector2, float, Vector2>)Delegate.CreateDelegate(typeof(Func<Vector2, float, Vector2>), draw);
                var old = api.GetMethod("TakeLegacyIlsData", BindingFlags.Public | BindingFlags.Static, null,
                    Type.EmptyTypes, null);
                if (old != null)
                    takeLegacy = (Func<byte[]>)Delegate.CreateDelegate(typeof(Func<byte[]>), old);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Dashboard Alarms link: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when the property or its public getter is missing. If the getter's type is
        /// not T, CreateDelegate throws and Find catches it, leaving later delegates unbound.
        /// </summary>
        private static Func<T> Getter<T>(string property)
        {
            var get = api.GetProperty(property, BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
            return get == null ? null
                : (Func<T>)Delegate.CreateDelegate(typeof(Func<T>), get);
        }
    }
}
