/*
 * Shows cargo already stowed inside vehicles as locked rows in the caravan-forming dialog, keeps
 * that cargo out of mass totals, removes it before the caravan is built, and offers it to
 * settlement traders. Patches on the dialogs' recalculation and count-change methods call Sync.
 * Sync adds one non-interactive transferable per stowed item and sets its count to all or nothing,
 * depending on whether the item's vehicle is selected. Three static collections record which rows
 * were added, for which vehicle and which item, and they keep their entries until Sync finds a row
 * stale. Prefixes with first priority strip the added rows before items are distributed or forming
 * starts, and the mass patch zeroes them only for the length of the calculation.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using System;
using System.Collections.Generic;
using System.Linq;
using Vehicles;
using Verse;

namespace VehicleCaravanCargoFix
{
    /// <summary>Centralised logging — every message is prefixed so it is easy to filter in the log.</summary>
    internal static class VccfLog
    {
        private const string Prefix = "[VehicleCaravanCargoFix] ";

        internal static void Message(string text)
        {
            // Messages appear only in development mode, while Warning logs regardless of that
            // setting.
            if (Prefs.DevMode)
            {
                Log.Message(Prefix + text);
            }
        }

        internal static void Warning(string text)
        {
            Log.Warning(Prefix + text);
        }
    }

    internal static class VehicleCargoTransferableUtility
    {
        /// <summary>
        /// Every transferable row this class has added, used to tell mirrored rows apart from the
        /// dialog's own rows.
        /// </summary>
        private static readonly HashSet<TransferableOneWay> CargoTransferables = new HashSet<TransferableOneWay>();
        /// <summary>
        /// Maps each added row to the vehicle whose inventory holds its item, so the row's count
        /// can follow that vehicle's selection.
        /// </summary>
        private static readonly Dictionary<TransferableOneWay, VehiclePawn> CargoOwners = new Dictionary<TransferableOneWay, VehiclePawn>();
        /// <summary>
        /// Maps each mirrored item to its vehicle. An item already present here is skipped by Sync,
        /// so repeated calls do not add duplicate rows.
        /// </summary>
        private static readonly Dictionary<Thing, VehiclePawn> CargoThings = new Dictionary<Thing, VehiclePawn>();

        /// <summary>
        /// Treated as enabled when the settings object has not been loaded yet.
        /// </summary>
        internal static bool Enabled => VehicleCaravanCargoFixMod.Settings?.EnableFix ?? true;

        internal static bool IsCargoTransferable(TransferableOneWay transferable)
        {
            return transferable != null && CargoTransferables.Contains(transferable);
        }

        /// <summary>
        /// For the base dialog it reads the public field directly. For any other type it reads a
        /// field named "transferables" by reflection and returns null if that field is missing or
        /// holds another type.
        /// </summary>
        internal static List<TransferableOneWay> GetTransferables(object dialog)
        {
            if (dialog is Dialog_FormCaravan caravanDialog)
            {
                return caravanDialog.transferables;
            }

            return AccessTools.Field(dialog.GetType(), "transferables")?.GetValue(dialog) as List<TransferableOneWay>;
        }

        /// <summary>
        /// The steps run in order: collect the distinct vehicles among the rows, drop stale rows,
        /// add rows for unmirrored cargo, then set each mirrored row's count. Stale removal comes
        /// first so that an item whose row was just dropped, for example after moving to another
        /// listed vehicle, is mirrored again in the same pass.
        /// </summary>
        internal static void Sync(List<TransferableOneWay> transferables)
        {
            if (!Enabled || transferables == null)
            {
                return;
            }

            // Includes vehicles whether or not they are selected, because selection only decides
            // counts later. Distinct guards against a vehicle appearing in several rows.
            var vehicles = transferables
                .Where(t => t?.AnyThing is VehiclePawn)
                .Select(t => (VehiclePawn)t.AnyThing)
                .Distinct()
                .ToList();

            RemoveStaleCargoTransferables(transferables, vehicles);

            foreach (var vehicle in vehicles)
            {
                if (vehicle?.inventory?.innerContainer == null)
                {
                    continue;
                }

                foreach (var item in vehicle.inventory.innerContainer)
                {
                    // Skips pawns, destroyed things and items that already have a mirrored row.
                    if (!ShouldMirrorCargoThing(item) || CargoThings.ContainsKey(item))
                    {
                        continue;
                    }

                    // A non-interactive row holds the actual inventory item, and the player cannot
                    // change its count.
                    var mirrored = new TransferableOneWay { interactive = false };
                    mirrored.things.Add(item);
                    CargoTransferables.Add(mirrored);
                    CargoOwners[mirrored] = vehicle;
                    CargoThings[item] = vehicle;
                    transferables.Add(mirrored);
                }
            }

            var mirroredItems = 0;
            // Iterates a snapshot of the shared set and skips rows that belong to a different
            // list.
            foreach (var cargo in CargoTransferables.ToList())
            {
                if (!transferables.Contains(cargo))
                {
                    continue;
                }

                var owner = CargoOwners.GetValueOrDefault(cargo);
                // MaxCount covers everything the row holds. A row of 75 steel in a selected
                // vehicle is set to 75, and it is set to 0 when that vehicle is deselected or its
                // owner is unknown.
                var count = owner != null && IsVehicleSelected(transferables, owner) ? cargo.MaxCount : 0;
                cargo.AdjustTo(count);
                cargo.interactive = false;
                if (count > 0)
                {
                    mirroredItems += count;
                }
            }

            if (mirroredItems > 0)
            {
                VccfLog.Message($"Mirrored {mirroredItems} already-loaded cargo item(s) into vehicle caravan transferables.");
            }
        }

        /// <summary>
        /// Does not check Enabled, so rows added while the fix was on are still removed after it is
        /// turned off. It only removes rows from the given list; the tracking collections keep
        /// their entries.
        /// </summary>
        internal static void StripMirroredCargo(List<TransferableOneWay> transferables)
        {
            if (transferables == null)
            {
                return;
            }

            var removed = transferables.RemoveAll(IsCargoTransferable);
            if (removed > 0)
            {
                VccfLog.Message($"Stripped {removed} mirrored cargo transferable(s) before caravan creation.");
            }
        }

        /// <summary>
        /// Zeroes every mirrored row with a positive count and returns the original counts for
        /// RestoreCargoMass, or returns null when nothing changed. For example, cargo rows at 10
        /// and 0 produce a map with one entry of 10, and that row reads 0 until it is restored.
        /// </summary>
        internal static Dictionary<TransferableOneWay, int> SuppressCargoMass(List<TransferableOneWay> transferables)
        {
            Dictionary<TransferableOneWay, int> state = null;
            if (!Enabled || transferables == null)
            {
                return null;
            }

            foreach (var transferable in transferables)
            {
                if (!IsCargoTransferable(transferable) || transferable.CountToTransfer <= 0)
                {
                    continue;
                }

                // Allocated only when a row is actually zeroed, so the usual result is null.
                state ??= new Dictionary<TransferableOneWay, int>();
                state[transferable] = transferable.CountToTransfer;
                transferable.AdjustTo(0);
            }

            return state;
        }

        /// <summary>
        /// Returns each recorded row to its saved count. A null state means there is nothing to
        /// restore.
        /// </summary>
        internal static void RestoreCargoMass(Dictionary<TransferableOneWay, int> state)
        {
            if (state == null)
            {
                return;
            }

            foreach (var kvp in state)
            {
                kvp.Key?.AdjustTo(kvp.Value);
            }
        }

        /// <summary>
        /// Yields lazily, so the caravan's vehicle inventories are read only when the result is
        /// enumerated, and they are read again on each enumeration.
        /// </summary>
        internal static IEnumerable<Thing> VehicleCargoThings(Caravan caravan)
        {
            if (caravan == null)
            {
                yield break;
            }

            foreach (var pawn in caravan.PawnsListForReading)
            {
                if (!(pawn is VehiclePawn vehicle) || vehicle.inventory?.innerContainer == null)
                {
                    continue;
                }

                foreach (var item in vehicle.inventory.innerContainer)
                {
                    if (ShouldMirrorCargoThing(item))
                    {
                        yield return item;
                    }
                }
            }
        }

        private static bool IsVehicleSelected(List<TransferableOneWay> transferables, VehiclePawn vehicle)
        {
            // A vehicle counts as selected when any row holding it has a positive count.
            return transferables.Any(t => t?.AnyThing == vehicle && t.CountToTransfer > 0);
        }

        private static bool ShouldMirrorCargoThing(Thing thing)
        {
            // Checks both the Pawn type and the def's category, so anything categorised as a pawn
            // is excluded even if it is not a Pawn instance.
            return thing != null && !thing.Destroyed && !(thing is Pawn) && thing.def?.category != ThingCategory.Pawn;
        }

        /// <summary>
        /// A row is stale when it is not in the given list (a dialog rebuilt or opened anew), has
        /// no owner or item, its item is destroyed, its owner is not among the current vehicle
        /// rows, or the item has left that owner's inventory. Each stale row is removed from the
        /// list and from all three tracking collections, so its item is mirrored again.
        /// </summary>
        private static void RemoveStaleCargoTransferables(List<TransferableOneWay> transferables, List<VehiclePawn> vehicles)
        {
            foreach (var cargo in CargoTransferables.ToList())
            {
                var owner = CargoOwners.GetValueOrDefault(cargo);
                var thing = cargo.things.FirstOrDefault();
                var valid = transferables.Contains(cargo)
                    && owner != null
                    && thing != null
                    && !thing.Destroyed
                    && vehicles.Contains(owner)
                    && owner.inventory?.innerContainer != null
                    && owner.inventory.innerContainer.Contains(thing);

                if (valid)
                {
                    continue;
                }

                transferables.Remove(cargo);
                CargoTransferables.Remove(cargo);
                CargoOwners.Remove(cargo);
                if (thing != null)
                {
                    CargoThings.Remove(thing);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Dialog_FormCaravan), "CalculateAndRecacheTransferables")]
    internal static class Patch_Dialog_FormCaravan_CalculateAndRecacheTransferables
    {
        /// <summary>
        /// Runs after the dialog rebuilds its rows, so the mirrored rows are added to the freshly
        /// built list.
        /// </summary>
        private static void Postfix(Dialog_FormCaravan __instance)
        {
            VehicleCargoTransferableUtility.Sync(__instance.transferables);
        }
    }

    [HarmonyPatch(typeof(Dialog_FormCaravan), "Notify_TransferablesChanged")]
    internal static class Patch_Dialog_FormCaravan_NotifyTransferablesChanged
    {
        /// <summary>
        /// Syncing before and after the notification means the original handler sees counts that
        /// match vehicle selection, and a vehicle toggled by the change has its cargo counts
        /// updated right away.
        /// </summary>
        private static void Prefix(Dialog_FormCaravan __instance)
        {
            VehicleCargoTransferableUtility.Sync(__instance.transferables);
        }

        private static void Postfix(Dialog_FormCaravan __instance)
        {
            VehicleCargoTransferableUtility.Sync(__instance.transferables);
        }
    }

    [HarmonyPatch(typeof(Dialog_FormCaravan), "AddItemsFromTransferablesToRandomInventories")]
    internal static class Patch_Dialog_FormCaravan_AddItemsFromTransferablesToRandomInventories
    {
        /// <summary>
        /// First priority lets other prefixes and the original method see only the dialog's own
        /// rows, so stowed cargo is not handed out to inventories as new items.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Dialog_FormCaravan __instance)
        {
            VehicleCargoTransferableUtility.StripMirroredCargo(__instance.transferables);
        }
    }

    [HarmonyPatch]
    internal static class Patch_Dialog_FormVehicleCaravan_CalculateAndRecacheTransferables
    {
        /// <summary>
        /// Returning false when the vehicle dialog type is absent makes Harmony skip this patch
        /// instead of failing.
        /// </summary>
        private static bool Prepare()
        {
            return AccessTools.TypeByName("Vehicles.Dialog_FormVehicleCaravan") != null;
        }

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var dialogType = AccessTools.TypeByName("Vehicles.Dialog_FormVehicleCaravan");
            if (dialogType == null)
            {
                yield break;
            }

            // Yields nothing when the dialog lacks this method, so no target is patched.
            var method = AccessTools.Method(dialogType, "CalculateAndRecacheTransferables");
            if (method != null)
            {
                yield return method;
            }
        }

        private static void Postfix(object __instance)
        {
            // The dialog type is only known at runtime, so its rows are read by reflection.
            VehicleCargoTransferableUtility.Sync(VehicleCargoTransferableUtility.GetTransferables(__instance));
        }
    }

    [HarmonyPatch]
    internal static class Patch_Dialog_FormVehicleCaravan_CountToTransferChanged
    {
        private static bool Prepare()
        {
            return AccessTools.TypeByName("Vehicles.Dialog_FormVehicleCaravan") != null;
        }

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var dialogType = AccessTools.TypeByName("Vehicles.Dialog_FormVehicleCaravan");
            if (dialogType == null)
            {
                yield break;
            }

            var method = AccessTools.Method(dialogType, "CountToTransferChanged");
            if (method != null)
            {
                yield return method;
            }
        }

        private static void Prefix(object __instance)
        {
            VehicleCargoTransferableUtility.Sync(VehicleCargoTransferableUtility.GetTransferables(__instance));
        }

        private static void Postfix(object __instance)
        {
            VehicleCargoTransferableUtility.Sync(VehicleCargoTransferableUtility.GetTransferables(__instance));
        }
    }

    [HarmonyPatch]
    internal static class Patch_Dialog_FormVehicleCaravan_AddItemsFromTransferablesToRandomInventories
    {
        private static bool Prepare()
        {
            return AccessTools.TypeByName("Vehicles.Dialog_FormVehicleCaravan") != null;
        }

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var dialogType = AccessTools.TypeByName("Vehicles.Dialog_FormVehicleCaravan");
            if (dialogType == null)
            {
                yield break;
            }

            var method = AccessTools.Method(dialogType, "AddItemsFromTransferablesToRandomInventories");
            if (method != null)
            {
                yield return method;
            }
        }

        [HarmonyPriority(Priority.First)]
        private static void Prefix(object __instance)
        {
            VehicleCargoTransferableUtility.StripMirroredCargo(VehicleCargoTransferableUtility.GetTransferables(__instance));
        }
    }

    [HarmonyPatch]
    internal static class Patch_VehicleCaravanFormingUtility_StartFormingCaravan
    {
        /// <summary>
        /// Looks for the forming utility under two type names and patches every declared overload
        /// named StartFormingCaravan in each type that is found.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var formingUtilityNames = new[]
            {
                "Vehicles.World.VehicleCaravanFormingUtility",
                "Vehicles.VehicleCaravanFormingUtility"
            };

            foreach (var name in formingUtilityNames)
            {
                var utilityType = AccessTools.TypeByName(name);
                if (utilityType == null)
                {
                    continue;
                }

                foreach (var method in AccessTools.GetDeclaredMethods(utilityType))
                {
                    if (method.Name == "StartFormingCaravan")
                    {
                        yield return method;
                    }
                }
            }
        }

        [HarmonyPriority(Priority.First)]
        private static void Prefix(object[] __args)
        {
            foreach (var arg in __args)
            {
                if (arg is List<TransferableOneWay> transferables)
                {
                    VehicleCargoTransferableUtility.StripMirroredCargo(transferables);
                }
            }
        }
    }

    [HarmonyPatch(typeof(CollectionsMassCalculator), nameof(CollectionsMassCalculator.MassUsageTransferables))]
    internal static class Patch_CollectionsMassCalculator_MassUsageTransferables
    {
        /// <summary>
        /// __state carries the saved counts from the prefix to the postfix, so cargo rows weigh
        /// nothing during the calculation and get their counts back afterwards.
        /// </summary>
        private static void Prefix(List<TransferableOneWay> transferables, ref Dictionary<TransferableOneWay, int> __state)
        {
            __state = VehicleCargoTransferableUtility.SuppressCargoMass(transferables);
        }

        private static void Postfix(Dictionary<TransferableOneWay, int> __state)
        {
            VehicleCargoTransferableUtility.RestoreCargoMass(__state);
        }
    }

    [HarmonyPatch(typeof(Settlement_TraderTracker), nameof(Settlement_TraderTracker.ColonyThingsWillingToBuy))]
    internal static class Patch_SettlementTraderTracker_ColonyThingsWillingToBuy
    {
        private static void Postfix(Pawn playerNegotiator, ref IEnumerable<Thing> __result)
        {
            // Leaves the game's result untouched when the fix is off or there is no negotiator.
            if (!VehicleCargoTransferableUtility.Enabled || playerNegotiator == null)
            {
                return;
            }

            var caravan = playerNegotiator.GetCaravan();
            // Only a caravan that contains at least one vehicle gets vehicle cargo added.
            if (caravan == null || !caravan.PawnsListForReading.Any(pawn => pawn is VehiclePawn))
            {
                return;
            }

            var original = __result ?? Enumerable.Empty<Thing>();
            // Distinct drops items the game already listed, so no item is offered twice. A null
            // result is treated as empty.
            __result = original.Concat(VehicleCargoTransferableUtility.VehicleCargoThings(caravan)).Distinct();
            VccfLog.Message("Exposed vehicle cargo to settlement trade inventory.");
        }
    }
}
