/*
 * Stand-in for the game's Verse namespace (RimWorld), a host program that is not rebuilt. It holds
 * only the members that the mod and the example call, each doing its small real part.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    public static class Prefs
    {
        public static bool DevMode;
    }

    public static class Log
    {
        /// <summary>
        /// This stub prints messages to the console, whereas the game keeps them in its own log.
        /// </summary>
        public static void Message(string text) => Console.WriteLine(text);

        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
    }

    public sealed class ModContentPack
    {
        public ModContentPack(string rootDir, string packageId, string name)
        {
            RootDir = rootDir;
            PackageId = packageId;
            Name = name;
        }

        public string RootDir { get; }
        public string PackageId { get; }
        public string Name { get; }
    }

    public abstract class ModSettings
    {
        public virtual void ExposeData()
        {
        }
    }

    public abstract class Mod
    {
        /// <summary>The folder of the settings files; the host sets it.</summary>
        public static string SettingsFolder = "Config";

        private ModSettings settings;

        protected Mod(ModContentPack content)
        {
            Content = content;
        }

        public ModContentPack Content { get; }

        private string SettingsPath => Path.Combine(SettingsFolder, $"Mod_{Content.PackageId}_{GetType().Name}.xml");

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (settings == null)
            {
                settings = new T();
                if (File.Exists(SettingsPath))
                {
                    Scribe_Values.Expose(settings, XElement.Load(SettingsPath), false);
                }
            }

            return (T)settings;
        }

        public void WriteSettings()
        {
            if (settings == null)
            {
                return;
            }

            var root = new XElement("SettingsBlock");
            Scribe_Values.Expose(settings, root, true);
            Directory.CreateDirectory(SettingsFolder);
            root.Save(SettingsPath);
        }

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }
    }

    public static class Scribe_Values
    {
        private static XElement node;
        private static bool saving;

        internal static void Expose(ModSettings settings, XElement target, bool save)
        {
            node = target;
            saving = save;
            try
            {
                settings.ExposeData();
            }
            finally
            {
                node = null;
            }
        }

        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (node == null)
            {
                return;
            }

            if (saving)
            {
                // This stub writes every value, even one equal to defaultValue. The game's
                // Scribe_Values.Look skips a value equal to its default unless saving is forced.
                node.Add(new XElement(label, value));
                return;
            }

            var element = node.Element(label);
            value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Draws by printing a line a control; a click the host delivers flips its checkbox.</summary>
    public sealed class Listing_Standard
    {
        private static string pendingClick;

        public static void Click(string label) => pendingClick = label;

        public void Begin(Rect rect)
        {
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null, float height = 0f, float labelPct = 1f)
        {
            if (pendingClick == label)
            {
                checkOn = !checkOn;
                pendingClick = null;
            }

            Console.WriteLine($"[{(checkOn ? "X" : " ")}] {label}");
        }

        public void End()
        {
        }
    }

    public enum ThingCategory
    {
        None,
        Item,
        Pawn
    }

    public class ThingDef
    {
        public string label;
        public ThingCategory category = ThingCategory.Item;
        public float mass;
    }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        internal ThingOwner holdingOwner;

        public bool Destroyed { get; private set; }

        public string Label => stackCount > 1 ? $"{def.label} x{stackCount}" : def.label;

        public void Destroy() => Destroyed = true;

        internal Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                holdingOwner?.Remove(this);
                return this;
            }

            stackCount -= count;
            return new Thing { def = def, stackCount = count };
        }
    }

    public class Pawn : Thing
    {
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        internal Caravan caravan;
    }

    public sealed class Pawn_InventoryTracker
    {
        public ThingOwner innerContainer = new ThingOwner();
    }

    public sealed class ThingOwner : IEnumerable<Thing>
    {
        private readonly List<Thing> things = new List<Thing>();

        public bool Contains(Thing thing) => things.Contains(thing);

        public bool TryAdd(Thing thing)
        {
            // This stub always succeeds and quietly takes the thing out of its previous owner,
            // never merging stacks. The game's ThingOwner.TryAdd reports an error for a thing
            // still held elsewhere and can merge into existing stacks.
            thing.holdingOwner?.Remove(thing);
            things.Add(thing);
            thing.holdingOwner = this;
            return true;
        }

        public bool Remove(Thing thing)
        {
            if (!things.Remove(thing))
            {
                return false;
            }

            thing.holdingOwner = null;
            return true;
        }

        public IEnumerator<Thing> GetEnumerator() => things.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
