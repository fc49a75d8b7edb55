/*
 * Sets up the mod. The constructor loads the saved settings into a static field that the patch
 * code reads. The settings window shows one checkbox bound to that field. A startup static
 * constructor applies every Harmony patch in the assembly, so the patches are installed even when
 * the fix is switched off; they check the setting themselves.
 */
using HarmonyLib;
using UnityEngine;
using Verse;

namespace VehicleCaravanCargoFix
{
    /// <summary>
    /// Mod entry point — owns the mod settings window.
    /// </summary>
    public sealed class VehicleCaravanCargoFixMod : Mod
    {
        internal static VehicleCaravanCargoFixSettings Settings;

        public VehicleCaravanCargoFixMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<VehicleCaravanCargoFixSettings>();
        }

        public override string SettingsCategory()
        {
            return "Vehicle Caravan Cargo Fix";
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);
            listing.CheckboxLabeled("Enable fix", ref Settings.EnableFix);
            listing.End();
        }
    }

    public sealed class VehicleCaravanCargoFixSettings : ModSettings
    {
        /// <summary>
        /// Defaults to true. ExposeData saves it under the "EnableFix" key and falls back to true
        /// when no saved value exists.
        /// </summary>
        public bool EnableFix = true;

        public override void ExposeData()
        {
            Scribe_Values.Look(ref EnableFix, "EnableFix", true);
        }
    }

    [StaticConstructorOnStartup]
    internal static class Bootstrap
    {
        private const string HarmonyId = "example.vehiclecaravancargofix";

        static Bootstrap()
        {
            new Harmony(HarmonyId).PatchAll();
            VccfLog.Message("Patches applied.");
        }
    }
}
