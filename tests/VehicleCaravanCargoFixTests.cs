// Starts the mod as the game does, then drives the stand-in's dialogs through the patched methods.
// The mod keeps static state, so the tests run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Vehicles;
using Vehicles.World;
using Verse;
using Xunit;

namespace VehicleCaravanCargoFix.Tests
{
    /// <summary>
    /// Tests in this collection never run in parallel. They share static state: Mod.SettingsFolder,
    /// the pending click in Listing_Standard and the process-wide patches.
    /// </summary>
    [CollectionDefinition("Mod", DisableParallelization = true)]
    public sealed class ModCollection
    {
    }

    [Collection("Mod")]
    public sealed class VehicleCaravanCargoFixTests : IDisposable
    {
        private static readonly ModContentPack Pack = new ModContentPack(".", "example.vehiclecaravancargofix", "Vehicle Caravan Cargo Fix");
        private readonly VehicleCaravanCargoFixSettings settings;

        public VehicleCaravanCargoFixTests()
        {
            // xUnit builds a new instance for every test, so each test sets this folder in the
            // constructor and Dispose deletes it afterwards. Every test therefore starts without a
            // saved settings file.
            Mod.SettingsFolder = Path.Combine(Path.GetTempPath(), "vccf-tests-" + Environment.ProcessId);
            // This keeps the settings object whose EnableFix the fix-off test clears.
            settings = new VehicleCaravanCargoFixMod(Pack).GetSettings<VehicleCaravanCargoFixSettings>();
            // Static constructors run once per process, so the first test's constructor does the
            // startup work and later calls change nothing.
            foreach (var type in typeof(VehicleCaravanCargoFixMod).Assembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(Mod.SettingsFolder))
            {
                Directory.Delete(Mod.SettingsFolder, true);
            }
        }

        [Fact]
        public void SettingsWindowClickIsSavedAndReadBack()
        {
            var mod = new VehicleCaravanCargoFixMod(Pack);
            // No file exists yet, so the default value is expected here.
            Assert.True(mod.GetSettings<VehicleCaravanCargoFixSettings>().EnableFix);

            // The next CheckboxLabeled call labeled "Enable fix" consumes the click and flips true
            // to false.
            Listing_Standard.Click("Enable fix");
            mod.DoSettingsWindowContents(new Rect(0, 0, 600, 400));
            mod.WriteSettings();

            // Single also asserts that exactly one settings file was written.
            var saved = XElement.Load(Directory.GetFiles(Mod.SettingsFolder).Single());
            // XElement writes a bool false as the lowercase text "false".
            Assert.Equal("false", saved.Element("EnableFix")?.Value);
            // A new mod instance has no cached settings, so it reads them back from the file
            // written above.
            Assert.False(new VehicleCaravanCargoFixMod(Pack).GetSettings<VehicleCaravanCargoFixSettings>().EnableFix);
        }

        [Fact]
        public void StartupPatchesEveryTargetUnderTheModsId()
        {
            var targets = new[]
            {
                AccessTools.Method(typeof(Dialog_FormCaravan), "CalculateAndRecacheTransferables"),
                AccessTools.Method(typeof(Dialog_FormCaravan), "Notify_TransferablesChanged"),
                AccessTools.Method(typeof(Dialog_FormCaravan), "AddItemsFromTransferablesToRandomInventories"),
                AccessTools.Method(typeof(Dialog_FormVehicleCaravan), "CalculateAndRecacheTransferables"),
                AccessTools.Method(typeof(Dialog_FormVehicleCaravan), "CountToTransferChanged"),
                AccessTools.Method(typeof(Dialog_FormVehicleCaravan), "AddItemsFromTransferablesToRandomInventories"),
                AccessTools.Method(typeof(VehicleCaravanFormingUtility), "StartFormingCaravan"),
                AccessTools.Method(typeof(CollectionsMassCalculator), "MassUsageTransferables"),
                AccessTools.Method(typeof(Settlement_TraderTracker), "ColonyThingsWillingToBuy")
            };

            // Harmony.GetPatchInfo returns null for a method with no patches, so an unpatched
            // target fails here with an exception. Owners lists the Harmony ids that patched the
            // method.
            Assert.All(targets, method => Assert.Contains("example.vehiclecaravancargofix", Harmony.GetPatchInfo(method).Owners));
        }

        [Theory]
        [InlineData("game")]
        [InlineData("vehicle")]
        public void StowedCargoShowsAsLockedRowsFollowingTheVehicle(string dialog)
        {
            var scene = new Scene();
            var form = Open(dialog, scene.Colonist, scene.Truck);
            form.Recalculate();
            // The cargo rows are expected in inventory order, steel then meals. Their counts start
            // at 0 because the truck is not selected yet.
            Assert.Equal(new[] { scene.Steel, scene.Meals }, CargoRows(form).Select(row => row.AnyThing));
            Assert.Equal(new[] { 0, 0 }, CargoRows(form).Select(row => row.CountToTransfer));

            // Selecting the truck is expected to raise its cargo rows to the full stacks;
            // deselecting it is expected to drop them back to 0.
            Select(form, scene.Truck, 1);
            Assert.Equal(new[] { 75, 20 }, CargoRows(form).Select(row => row.CountToTransfer));

            Select(form, scene.Truck, 0);
            Assert.Equal(new[] { 0, 0 }, CargoRows(form).Select(row => row.CountToTransfer));
        }

        [Theory]
        [InlineData("game")]
        [InlineData("vehicle reform")]
        [InlineData("vehicle")]
        public void AcceptingLeavesTheCargoInTheVehicle(string dialog)
        {
            var scene = new Scene();
            var form = Open(dialog, scene.Colonist, scene.Truck);
            form.Recalculate();
            Select(form, scene.Colonist, 1);
            Select(form, scene.Truck, 1);

            // Accepting hands the counted item rows round-robin to the selected pawns, colonist
            // first. A cargo row left in the list would move the steel to the colonist, which the
            // asserts below rule out.
            form.Accept();

            Assert.Empty(CargoRows(form));
            Assert.Equal(new Thing[] { scene.Steel, scene.Meals }, scene.Truck.inventory.innerContainer);
            Assert.Equal(new[] { 75, 20 }, new[] { scene.Steel.stackCount, scene.Meals.stackCount });
            Assert.Equal(new[] { scene.Medicine }, scene.Colonist.inventory.innerContainer);
        }

        [Fact]
        public void CargoMassIsCountedOnceAndRowsKeepTheirCounts()
        {
            var scene = new Scene();
            var form = Open("game", scene.Colonist, scene.Truck);
            form.Recalculate();
            Select(form, scene.Truck, 1);

            // 75 × 0.5 + 20 × 0.4 = 45.5. The truck's row already adds its inventory, so cargo
            // rows counted as items as well would give 91.
            Assert.Equal(75 * 0.5f + 20 * 0.4f, form.Mass(), 3);
            Assert.Equal(75 * 0.5f + 20 * 0.4f, CollectionsMassCalculator.MassUsageTransferables(form.Rows()), 3);
            Assert.Equal(new[] { 75, 20 }, CargoRows(form).Select(row => row.CountToTransfer));
        }

        [Fact]
        public void TraderIsOfferedTheVehicleCargo()
        {
            var scene = new Scene();
            new Caravan(new Pawn[] { scene.Colonist, scene.Truck });

            var offered = new Settlement_TraderTracker().ColonyThingsWillingToBuy(scene.Colonist);

            Assert.Equal(new[] { scene.Medicine, scene.Steel, scene.Meals }, offered);
        }

        [Fact]
        public void FixOffLeavesTheGameAloneButStillStripsEarlierRows()
        {
            var scene = new Scene();
            var form = Open("game", scene.Colonist, scene.Truck);
            form.Recalculate();
            Select(form, scene.Colonist, 1);
            Select(form, scene.Truck, 1);
            settings.EnableFix = false;

            form.Changed();
            // With the fix off, the cargo rows from the earlier selection still count: 2.5 for the
            // medicine, plus 45.5 from the truck inventory and 45.5 again from the rows, for 93.5.
            Assert.Equal(5 * 0.5f + 2 * (75 * 0.5f + 20 * 0.4f), form.Mass(), 3);
            var fresh = Open("vehicle", scene.Colonist, scene.Truck);
            fresh.Recalculate();
            // A dialog opened after the fix is off is expected to get no cargo rows.
            Assert.Empty(CargoRows(fresh));
            new Caravan(new Pawn[] { scene.Colonist, scene.Truck });
            Assert.Equal(new[] { scene.Medicine }, new Settlement_TraderTracker().ColonyThingsWillingToBuy(scene.Colonist));

            // Accepting is expected to remove the earlier cargo rows even with the fix off, so
            // nothing is handed to the colonist.
            form.Accept();
            Assert.Empty(CargoRows(form));
            Assert.Equal(new[] { scene.Medicine }, scene.Colonist.inventory.innerContainer);
        }

        [Fact]
        public void NoRowsForPawnsPawnCategoryThingsOrDestroyedItems()
        {
            var scene = new Scene();
            var broken = Item("broken crate", 1, 1f);
            broken.Destroy();
            // A stowed pawn, a thing in the Pawn category that is not a Pawn, and a destroyed item
            // are all expected to get no row.
            scene.Truck.inventory.innerContainer.TryAdd(new Pawn { def = new ThingDef { label = "dog" } });
            scene.Truck.inventory.innerContainer.TryAdd(new Thing { def = new ThingDef { label = "corpse", category = ThingCategory.Pawn } });
            scene.Truck.inventory.innerContainer.TryAdd(broken);
            var form = Open("vehicle", scene.Colonist, scene.Truck);

            form.Recalculate();

            Assert.Equal(new[] { scene.Steel, scene.Meals }, CargoRows(form).Select(row => row.AnyThing));
        }

        [Fact]
        public void RecalculatingAgainKeepsOneRowPerItem()
        {
            var scene = new Scene();
            var form = Open("game", scene.Colonist, scene.Truck);
            form.Recalculate();
            Select(form, scene.Truck, 1);

            // Rows are rebuilt from the dialog's list of things. The assert checks that a second
            // recalculation leaves one cargo row per item, with no duplicates.
            form.Recalculate();
            form.Changed();

            Assert.Equal(new[] { scene.Steel, scene.Meals }, CargoRows(form).Select(row => row.AnyThing));
        }

        [Theory]
        [InlineData("leaves")]
        [InlineData("destroyed")]
        [InlineData("unlisted")]
        public void RowIsDroppedWhenItsItemOrVehicleIsGone(string change)
        {
            var scene = new Scene();
            var form = Open("game", scene.Colonist, scene.Truck);
            form.Recalculate();

            switch (change)
            {
                case "leaves":
                    // TryAdd takes the steel out of the truck's container, so it now sits with the
                    // colonist.
                    scene.Colonist.inventory.innerContainer.TryAdd(scene.Steel);
                    break;
                case "destroyed":
                    scene.Steel.Destroy();
                    break;
                default:
                    // Rows returns the dialog's live list, so RemoveAll edits the dialog's own
                    // rows.
                    form.Rows().RemoveAll(row => row.AnyThing == scene.Truck);
                    break;
            }

            form.Changed();

            Assert.DoesNotContain(form.Rows(), row => row.AnyThing == scene.Steel);
        }

        [Fact]
        public void ItemMovedToAnotherListedVehicleFollowsThatVehicle()
        {
            var scene = new Scene();
            var van = new VehiclePawn { def = new ThingDef { label = "van", category = ThingCategory.Pawn } };
            var form = Open("vehicle", scene.Colonist, scene.Truck, van);
            form.Recalculate();

            // The steel moves only after the rows were built. Selecting the van is expected to
            // give the steel row the van's full count of 75.
            van.inventory.innerContainer.TryAdd(scene.Steel);
            Select(form, van, 1);

            var steel = Assert.Single(CargoRows(form), row => row.AnyThing == scene.Steel);
            Assert.Equal(75, steel.CountToTransfer);
        }

        [Fact]
        public void TradeIsUnchangedWithoutAVehicleOrANegotiator()
        {
            var scene = new Scene();
            new Caravan(new Pawn[] { scene.Colonist });
            var trader = new Settlement_TraderTracker();

            Assert.Equal(new[] { scene.Medicine }, trader.ColonyThingsWillingToBuy(scene.Colonist));
            // A null negotiator has no caravan, so the result is expected to stay empty.
            Assert.Empty(trader.ColonyThingsWillingToBuy(null));
        }

        private static Thing Item(string label, int count, float mass)
        {
            return new Thing { def = new ThingDef { label = label, mass = mass }, stackCount = count };
        }

        /// <summary>
        /// Cargo rows are told apart from pawn rows by interactive being false, since the rows
        /// built for the dialog's own things stay interactive.
        /// </summary>
        private static List<TransferableOneWay> CargoRows(Form form) => form.Rows().Where(row => !row.interactive).ToList();

        /// <summary>
        /// Changed is called after each adjustment, as the dialogs need it to recompute their mass.
        /// </summary>
        private static void Select(Form form, Pawn pawn, int count)
        {
            form.Rows().Single(row => row.AnyThing == pawn).AdjustTo(count);
            form.Changed();
        }

        private static Form Open(string dialog, params Thing[] pawns)
        {
            if (dialog == "game")
            {
                var game = new Dialog_FormCaravan(pawns);
                return new Form(() => game.transferables, game.CalculateAndRecacheTransferables, game.Notify_TransferablesChanged, game.TryAccept, () => game.MassUsage);
            }

            // Only "vehicle reform" opens a re-forming dialog, whose accept hands the items out
            // itself. Any other name except "game" opens a new vehicle caravan, which is formed
            // through VehicleCaravanFormingUtility.
            var vehicle = new Dialog_FormVehicleCaravan(pawns, dialog == "vehicle reform");
            return new Form(() => vehicle.transferables, vehicle.CalculateAndRecacheTransferables, vehicle.CountToTransferChanged, vehicle.TryAccept, () => vehicle.MassUsage);
        }

        /// <summary>
        /// Rows and Mass are Funcs so that they read the dialog's current list and value after a
        /// recalculation replaces them.
        /// </summary>
        private sealed record Form(Func<List<TransferableOneWay>> Rows, Action Recalculate, Action Changed, Action Accept, Func<float> Mass);

        /// <summary>A colonist carrying medicine, and a truck with 75 steel and 20 meals stowed.</summary>
        private sealed class Scene
        {
            public readonly Pawn Colonist = new Pawn { def = new ThingDef { label = "colonist", category = ThingCategory.Pawn } };
            public readonly VehiclePawn Truck = new VehiclePawn { def = new ThingDef { label = "truck", category = ThingCategory.Pawn } };
            /// <summary>
            /// Field initializers run before the constructor body, so the items exist when the
            /// constructor stows them. The static Item helper can be called from these
            /// initializers.
            /// </summary>
            public readonly Thing Medicine = Item("medicine", 5, 0.5f);
            public readonly Thing Steel = Item("steel", 75, 0.5f);
            public readonly Thing Meals = Item("meal", 20, 0.4f);

            public Scene()
            {
                Colonist.inventory.innerContainer.TryAdd(Medicine);
                Truck.inventory.innerContainer.TryAdd(Steel);
                Truck.inventory.innerContainer.TryAdd(Meals);
            }
        }
    }
}
