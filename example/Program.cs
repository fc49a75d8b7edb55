/*
 * The start: does the game's part for the mod, since no game runs here. It reads About/About.xml,
 * creates the mod's Mod subclass with its content pack (which loads the saved settings), runs the
 * [StaticConstructorOnStartup] classes, shows the settings window, then opens both caravan-forming
 * dialogs on a colonist and a vehicle holding stowed cargo, and asks a settlement trader what it buys.
 * Arguments: [--click] delivers a click on "Enable fix"; [folder] is the settings folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Vehicles;
using Verse;

// "--click" may appear anywhere in the arguments. The settings folder is the first argument that
// is not "--click", or else a Settings folder under the current directory.
var click = args.Contains("--click");
// This is set before any Mod is constructed. The mod's content pack loads the saved settings, and
// Mod builds that file's path from SettingsFolder.
Mod.SettingsFolder = args.FirstOrDefault(arg => arg != "--click") ?? Path.Combine(Directory.GetCurrentDirectory(), "Settings");

// About.xml is read next to the running program. Its packageId becomes Content.PackageId, which
// names the settings file Mod_{packageId}_{TypeName}.xml.
var about = XElement.Load(Path.Combine(AppContext.BaseDirectory, "About", "About.xml"));
var pack = new ModContentPack(AppContext.BaseDirectory, (string)about.Element("packageId"), (string)about.Element("name"));
var assembly = Assembly.Load("VehicleCaravanCargoFix");
// Each non-abstract Mod subclass is built through a constructor that takes a ModContentPack. A
// subclass without such a constructor makes Activator throw.
var mods = assembly.GetTypes()
    .Where(type => type.IsSubclassOf(typeof(Mod)) && !type.IsAbstract)
    .Select(type => (Mod)Activator.CreateInstance(type, pack))
    .ToList();

Prefs.DevMode = true;
foreach (var type in assembly.GetTypes().Where(type => type.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
{
    // RunClassConstructor runs a type's static constructor at most once per process, so types
    // already initialised are left as they are.
    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
}

foreach (var mod in mods)
{
    Console.WriteLine($"\n== Settings: {mod.SettingsCategory()} ({Mod.SettingsFolder})");
    mod.DoSettingsWindowContents(new Rect(0, 0, 600, 400));
    if (click)
    {
        Console.WriteLine("(click on \"Enable fix\")");
        // Click only records the label. The checkbox flips during the next drawing that shows
        // "Enable fix", which is why the window is drawn a second time.
        Listing_Standard.Click("Enable fix");
        mod.DoSettingsWindowContents(new Rect(0, 0, 600, 400));
    }

    mod.WriteSettings();
}

// Masses are per unit. The truck's stowed items come to 75 × 0.5 + 20 × 0.44 = 46.3 kg, and the
// stowed dog adds 20 kg.
var steel = new ThingDef { label = "steel", mass = 0.5f };
var meal = new ThingDef { label = "meal", mass = 0.44f };
var colonist = new Pawn { def = new ThingDef { label = "colonist", category = ThingCategory.Pawn, mass = 60f } };
var truck = new VehiclePawn { def = new ThingDef { label = "cargo truck", category = ThingCategory.Pawn, mass = 900f } };
colonist.inventory.innerContainer.TryAdd(new Thing { def = new ThingDef { label = "medicine", mass = 0.5f }, stackCount = 5 });
truck.inventory.innerContainer.TryAdd(new Thing { def = steel, stackCount = 75 });
truck.inventory.innerContainer.TryAdd(new Thing { def = meal, stackCount = 20 });
// The dog is a Pawn stowed as cargo, not one of the pawns handed to the dialogs, so the dialogs
// build no row of their own for it.
truck.inventory.innerContainer.TryAdd(new Pawn { def = new ThingDef { label = "dog", category = ThingCategory.Pawn, mass = 20f } });
var pawns = new Thing[] { colonist, truck };

// Both dialogs hold the same colonist and truck objects. Whatever the first accept moves between
// inventories is what the second dialog finds.
var gameDialog = new Dialog_FormCaravan(pawns);
Form("the game's dialog", () => gameDialog.transferables, () => gameDialog.MassUsage,
    gameDialog.CalculateAndRecacheTransferables, gameDialog.Notify_TransferablesChanged, gameDialog.TryAccept);
var vehicleDialog = new Dialog_FormVehicleCaravan(pawns);
Form("the vehicle framework's dialog", () => vehicleDialog.transferables, () => vehicleDialog.MassUsage,
    vehicleDialog.CalculateAndRecacheTransferables, vehicleDialog.CountToTransferChanged, vehicleDialog.TryAccept);

Console.WriteLine("\n== Trade at a settlement, the colonist negotiating");
// The constructor links each pawn back through pawn.caravan, which is how GetCaravan finds the
// negotiator's caravan. The Caravan object itself need not be kept.
new Caravan(new Pawn[] { colonist, truck });
// The trader tracker skips VehiclePawn inventories, so without a patch only the colonist's
// medicine is offered.
foreach (var thing in new Settlement_TraderTracker().ColonyThingsWillingToBuy(colonist))
{
    Console.WriteLine($"  offered: {thing.Label}");
}

// The two dialog types share no base type, so their members are passed in as delegates. Rows is a
// Func because recalculating replaces the list object, and a captured list would go stale.
void Form(string title, Func<List<TransferableOneWay>> rows, Func<float> mass, Action recalculate, Action changed, Action accept)
{
    Console.WriteLine($"\n== Forming a caravan in {title}");
    recalculate();
    PrintRows(rows(), mass());
    Console.WriteLine("(select the colonist and the truck)");
    // VehiclePawn derives from Pawn, so this selects the truck row as well as the colonist row.
    foreach (var row in rows().Where(row => row.AnyThing is Pawn))
    {
        row.AdjustTo(1);
    }

    // Adjusting a count does not update the mass, so the change notification must follow the
    // adjustments before the mass is printed.
    changed();
    PrintRows(rows(), mass());
    Console.WriteLine("(accept)");
    accept();
    foreach (var pawn in new Pawn[] { colonist, truck })
    {
        Console.WriteLine($"  {pawn.Label} carries: {string.Join(", ", pawn.inventory.innerContainer.Select(thing => thing.Label))}");
    }
}

void PrintRows(List<TransferableOneWay> rows, float mass)
{
    foreach (var row in rows)
    {
        // Rows with interactive set to false are marked "locked"; the counts show as
        // selected/available.
        Console.WriteLine($"  {row.AnyThing.Label,-14} {row.CountToTransfer,3}/{row.MaxCount,-3} {(row.interactive ? "" : "locked")}");
    }

    Console.WriteLine($"  mass: {mass:0.##} kg");
}
