/*
 * Stand-in for the game's RimWorld and RimWorld.Planet namespaces, a host program that is not
 * rebuilt. It holds only the members that the mod and the example call, each doing its small real
 * part: rows, counts, mass sums and moving items. Methods the mod patches are never inlined, so
 * that the patches run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using Vehicles;
using Verse;

namespace RimWorld
{
    public class TransferableOneWay
    {
        public List<Thing> things = new List<Thing>();
        public bool interactive = true;

        public Thing AnyThing => things.FirstOrDefault();

        public int MaxCount => things.Sum(thing => thing.stackCount);

        public int CountToTransfer { get; private set; }

        public void AdjustTo(int destination) => CountToTransfer = Math.Clamp(destination, 0, MaxCount);
    }

    /// <summary>What both caravan-forming dialogs do with their rows.</summary>
    internal static class TransferableUtility
    {
        internal static List<TransferableOneWay> RowsFor(IEnumerable<Thing> things)
        {
            return things.Select(thing => new TransferableOneWay { things = { thing } }).ToList();
        }

        internal static List<Pawn> SelectedPawns(List<TransferableOneWay> transferables)
        {
            return transferables.Where(t => t.CountToTransfer > 0).Select(t => t.AnyThing).OfType<Pawn>().ToList();
        }

        /// <summary>Hands the counted items of each item row to the pawns in turn.</summary>
        internal static void MoveCountedItems(List<TransferableOneWay> transferables, List<Pawn> pawns)
        {
            var next = 0;
            foreach (var row in transferables.Where(t => !(t.AnyThing is Pawn) && t.CountToTransfer > 0))
            {
                var pawn = pawns[next++ % pawns.Count];
                var left = row.CountToTransfer;
                foreach (var thing in row.things.ToList())
                {
                    var count = Math.Min(left, thing.stackCount);
                    if (count > 0)
                    {
                        pawn.inventory.innerContainer.TryAdd(thing.SplitOff(count));
                        left -= count;
                    }
                }
            }
        }
    }

    public class Dialog_FormCaravan
    {
        public List<TransferableOneWay> transferables = new List<TransferableOneWay>();
        private readonly List<Thing> things;

        public Dialog_FormCaravan(IEnumerable<Thing> things)
        {
            this.things = things.ToList();
        }

        public float MassUsage { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateAndRecacheTransferables()
        {
            transferables = TransferableUtility.RowsFor(things);
            Notify_TransferablesChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_TransferablesChanged()
        {
            MassUsage = CollectionsMassCalculator.MassUsageTransferables(transferables);
        }

        public void TryAccept() => AddItemsFromTransferablesToRandomInventories(TransferableUtility.SelectedPawns(transferables));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItemsFromTransferablesToRandomInventories(List<Pawn> pawns)
        {
            TransferableUtility.MoveCountedItems(transferables, pawns);
        }
    }

    public static class CollectionsMassCalculator
    {
        /// <summary>The counted items of item rows, plus the inventory of each counted pawn.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float MassUsageTransferables(List<TransferableOneWay> transferables)
        {
            var mass = 0f;
            foreach (var row in transferables.Where(t => t.CountToTransfer > 0))
            {
                mass += row.AnyThing is Pawn pawn
                    ? pawn.inventory.innerContainer.Sum(thing => thing.stackCount * thing.def.mass)
                    : row.CountToTransfer * row.AnyThing.def.mass;
            }

            return mass;
        }
    }

    public class Settlement_TraderTracker
    {
        /// <summary>The game looks only into the inventories of the caravan's pawns that are not vehicles.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<Thing> ColonyThingsWillingToBuy(Pawn playerNegotiator)
        {
            var caravan = playerNegotiator?.GetCaravan();
            if (caravan == null)
            {
                return Enumerable.Empty<Thing>();
            }

            return caravan.PawnsListForReading.Where(pawn => !(pawn is VehiclePawn)).SelectMany(pawn => pawn.inventory.innerContainer).ToList();
        }
    }
}

namespace RimWorld.Planet
{
    public class Caravan
    {
        public Caravan(IEnumerable<Pawn> pawns)
        {
            foreach (var pawn in pawns)
            {
                PawnsListForReading.Add(pawn);
                pawn.caravan = this;
            }
        }

        public List<Pawn> PawnsListForReading { get; } = new List<Pawn>();
    }

    public static class CaravanUtility
    {
        public static Caravan GetCaravan(this Pawn pawn) => pawn.caravan;
    }
}
