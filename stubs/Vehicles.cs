/*
 * Stand-in for the vehicle framework mod (namespace Vehicles), a host program that is not rebuilt.
 * Its caravan dialog is not derived from the game's; it holds its rows in a field named
 * transferables. Methods the mod patches are never inlined, so that the patches run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Vehicles.World;
using Verse;

namespace Vehicles
{
    public class VehiclePawn : Pawn
    {
    }

    public class Dialog_FormVehicleCaravan
    {
        public List<TransferableOneWay> transferables = new List<TransferableOneWay>();
        private readonly List<Thing> things;
        private readonly bool reform;

        public Dialog_FormVehicleCaravan(IEnumerable<Thing> things, bool reform = false)
        {
            this.things = things.ToList();
            this.reform = reform;
        }

        public float MassUsage { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateAndRecacheTransferables()
        {
            transferables = TransferableUtility.RowsFor(things);
            CountToTransferChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CountToTransferChanged()
        {
            MassUsage = CollectionsMassCalculator.MassUsageTransferables(transferables);
        }

        /// <summary>A re-formed caravan hands its items out; a new one is formed by the utility.</summary>
        public void TryAccept()
        {
            var pawns = TransferableUtility.SelectedPawns(transferables);
            if (reform)
            {
                AddItemsFromTransferablesToRandomInventories(pawns);
            }
            else
            {
                VehicleCaravanFormingUtility.StartFormingCaravan(pawns, transferables);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItemsFromTransferablesToRandomInventories(List<Pawn> pawns)
        {
            TransferableUtility.MoveCountedItems(transferables, pawns);
        }
    }
}

namespace Vehicles.World
{
    public static class VehicleCaravanFormingUtility
    {
        /// <summary>Loads the counted items into the selected pawns' inventories.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartFormingCaravan(List<Pawn> pawns, List<TransferableOneWay> transferables)
        {
            TransferableUtility.MoveCountedItems(transferables, pawns);
        }
    }
}
