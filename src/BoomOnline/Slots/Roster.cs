/*
 * Keeps the ordered list of slots, capped at MaxSlots. New slots are appended by Add and only get
 * their GlobalIndex when Reindex sorts the list. Upsert swaps in a slot by GlobalIndex, keeping
 * ascending GlobalIndex order. For a peer that drops, MarkOwnerDisconnected detaches its slots but
 * keeps their OwnerMachineId. ReclaimOwner later matches that id to hand the slots to a new peer,
 * and RemoveDisconnected drops those whose machine the callback reports gone. Every lookup is a
 * linear scan of the list.
 */
using System;
using System.Collections.Generic;
using BoomNet;

namespace BoomOnline.Slots
{
    // The single authority for roster content. A slot's identity is the pair
    // (OwnerPeer, LocalIndex).
    public sealed class Roster
    {
        public const int HostPeer = -1;

        /// <summary>
        /// List order is meaningful: after Reindex it is rank-then-age order, and InsertSorted
        /// relies on ascending GlobalIndex.
        /// </summary>
        private readonly List<Slot> _slots = new List<Slot>();

        // Stamp of every slot creation, preserved across sorts: the roster's
        // spawn-time order.
        private int _nextAddOrder;

        public Roster(int maxSlots)
        {
            MaxSlots = maxSlots;
        }

        public int MaxSlots { get; }
        public IReadOnlyList<Slot> Slots => _slots;
        public int Count => _slots.Count;
        public bool IsFull => _slots.Count >= MaxSlots;

        public Slot Add(int ownerPeer, int localIndex, SlotType type)
        {
            // Returns null when full, so callers must check before using the slot; GlobalIndex
            // stays at its default of 0 until Reindex runs.
            if (IsFull) return null;
            var slot = new Slot
            {
                OwnerPeer = ownerPeer,
                LocalIndex = localIndex,
                Type = type,
                AddOrder = _nextAddOrder++,
            };
            _slots.Add(slot);
            return slot;
        }

        // Canonical order: by machine rank, then by spawn age. Global indices
        // are reassigned from the sorted order.
        public void Reindex(Func<Slot, int> machineRankOf)
        {
            // Example: A (rank 1, AddOrder 0), B (rank 0, AddOrder 2), C (rank 0, AddOrder 1) sort
            // to C, B, A and get GlobalIndex 0, 1, 2. Distinct AddOrder stamps make the result
            // independent of List.Sort's instability.
            _slots.Sort((a, b) =>
            {
                int ra = machineRankOf(a), rb = machineRankOf(b);
                return ra == rb ? a.AddOrder.CompareTo(b.AddOrder) : ra.CompareTo(rb);
            });
            for (int i = 0; i < _slots.Count; i++)
                _slots[i].GlobalIndex = i;
        }

        public void Upsert(Slot slot)
        {
            // Removing first means a slot with the same GlobalIndex is replaced rather than
            // duplicated.
            Remove(slot.GlobalIndex);
            InsertSorted(slot);
        }

        public Slot Get(int globalIndex)
        {
            for (int i = 0; i < _slots.Count; i++)
                if (_slots[i].GlobalIndex == globalIndex) return _slots[i];
            return null;
        }

        public Slot Find(int ownerPeer, int localIndex)
        {
            for (int i = 0; i < _slots.Count; i++)
                if (_slots[i].OwnerPeer == ownerPeer && _slots[i].LocalIndex == localIndex)
                    return _slots[i];
            return null;
        }

        public bool Remove(int globalIndex)
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                if (_slots[i].GlobalIndex != globalIndex) continue;
                // Only the first slot with this GlobalIndex is removed.
                _slots.RemoveAt(i);
                return true;
            }
            return false;
        }

        public void RemoveOwner(int ownerPeer)
        {
            // Walks backwards so RemoveAt does not shift unvisited slots past the loop.
            for (int i = _slots.Count - 1; i >= 0; i--)
                if (_slots[i].OwnerPeer == ownerPeer)
                    _slots.RemoveAt(i);
        }

        // Disconnect is not departure. These slots stay in the roster, marked
        // as disconnected.
        public int MarkOwnerDisconnected(int ownerPeer, List<Slot> marked)
        {
            int count = 0;
            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                if (slot.OwnerPeer != ownerPeer) continue;
                // The old peer id is cleared, so a later RemoveOwner or MoveOwner for that peer
                // leaves these slots alone; OwnerMachineId is kept for ReclaimOwner.
                slot.OwnerPeer = Slot.DisconnectedPeer;
                slot.Disconnected = true;
                marked?.Add(slot);
                count++;
            }
            return count;
        }

        public bool RemoveDisconnected(Func<int, bool> machineIsGone)
        {
            bool removed = false;
            for (int i = _slots.Count - 1; i >= 0; i--)
            {
                // A slot is dropped only when it is marked disconnected and the callback says its
                // machine is gone.
                if (!_slots[i].Disconnected || !machineIsGone(_slots[i].OwnerMachineId)) continue;
                _slots.RemoveAt(i);
                removed = true;
            }
            return removed;
        }

        // Changes peer ownership only; all other slot state stays as it is.
        public void MoveOwner(int fromPeer, int toPeer, List<Slot> moved)
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                if (slot.OwnerPeer != fromPeer) continue;
                slot.OwnerPeer = toPeer;
                moved?.Add(slot);
            }
        }

        // Only slots that were this machine's disconnected seats are restored.
        public int ReclaimOwner(int ownerMachineId, int newOwnerPeer, List<Slot> reclaimed)
        {
            int count = 0;
            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                if (slot.OwnerMachineId != ownerMachineId || !slot.Disconnected) continue;
                // Disconnected is left as it is; only the owning peer changes.
                slot.OwnerPeer = newOwnerPeer;
                reclaimed?.Add(slot);
                count++;
            }
            return count;
        }

        // True if a ready slot other than exceptGlobalIndex holds the character.
        public bool IsCharacterReadied(int character, int exceptGlobalIndex = -1)
        {
            // -1 means no character picked, which never counts as taken.
            if (character == -1) return false;
            for (int i = 0; i < _slots.Count; i++)
                if (_slots[i].Ready && _slots[i].Character == character
                    && _slots[i].GlobalIndex != exceptGlobalIndex) return true;
            return false;
        }

        public void Clear()
        {
            _slots.Clear();
        }

        private void InsertSorted(Slot slot)
        {
            int at = 0;
            // Stops at the first slot whose GlobalIndex is not smaller, so the new slot goes
            // before any equal index.
            while (at < _slots.Count && _slots[at].GlobalIndex < slot.GlobalIndex)
                at++;
            _slots.Insert(at, slot);
        }
    }
}
