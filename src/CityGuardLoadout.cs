using System;
using UnityEngine;

namespace OpenCierzo {
    // One-time runtime maintenance for an imported character instance.
    internal static class CityGuardLoadout {
        /// <summary>
        /// Makes at most one change per call and returns false after it; the caller repeats until a
        /// pass with no change returns true.
        /// </summary>
        internal static bool Reconcile(Character body,Equipment[] expected) {
            CityGuardAppearance.RequireGuard(body);
            // Indexes 0 to 8 are cast straight to slot IDs, so the array order must match the slot
            // enum.
            if (expected==null || expected.Length != 9) { throw new InvalidOperationException("Incomplete guard loadout."); }
            CharacterInventory inv=body.Inventory;
            if (!inv || !inv.Equipment) { return false; }
            // Authored two-handed weapons store their item in RightHand beside a
            // LeftHand blocking alias, so the weapon must not be treated as an
            // unexpected off-hand item.
            CharacterEquipment equipment=inv.Equipment;
            // Every missing required slot is rejected before any item is destroyed or created.
            for (int s=0;s<expected.Length;s++) {
                if (expected[s] && !equipment.GetMatchingSlot((EquipmentSlot.EquipmentSlotIDs)s)) {
                    throw new InvalidOperationException("Guard "+body.UID+" requires unavailable equipment slot "+(EquipmentSlot.EquipmentSlotIDs)s+".");
                }
            }
            for (int slotIdx=0;slotIdx<expected.Length;slotIdx++) {
                EquipmentSlot slot=equipment.GetMatchingSlot((EquipmentSlot.EquipmentSlotIDs)slotIdx);
                if (!slot) { continue; }
                Equipment current=slot.EquippedItem;
                const int offHandAlias=(int)EquipmentSlot.EquipmentSlotIDs.LeftHand;
                const int mainHand=(int)EquipmentSlot.EquipmentSlotIDs.RightHand;
                EquipmentSlot authoritativeWeaponSlot=equipment.GetMatchingSlot((EquipmentSlot.EquipmentSlotIDs)mainHand);
                // An empty-expected left hand holding the expected two-handed main-hand weapon,
                // also equipped in the right hand, is the alias and is left in place.
                if (slotIdx==offHandAlias && !expected[slotIdx] && current
                    && expected[mainHand] && expected[mainHand].TwoHanded
                    && current.TwoHanded && current.EquipSlot==EquipmentSlot.EquipmentSlotIDs.RightHand
                    && current.ItemID==expected[mainHand].ItemID
                    && authoritativeWeaponSlot && authoritativeWeaponSlot.EquippedItem==current) {
                    if (current.OwnerCharacter!=body) { throw new InvalidOperationException("Guard equipment ownership mismatch."); }
                    continue;
                }
                if (current && (!expected[slotIdx] || current.ItemID!=expected[slotIdx].ItemID)) {
                    if (current.OwnerCharacter!=body) { throw new InvalidOperationException("Guard equipment ownership mismatch."); }
                    // Only items owned by this guard are destroyed; a wrong item in a slot is
                    // removed first, and the expected item is equipped on a later pass.
                    ItemManager.Instance.DestroyItem(current.UID);
                    return false;
                }
                if (!current && expected[slotIdx]) {
                    if (!inv.EquipInstantiate(expected[slotIdx])) {
                        throw new InvalidOperationException("Could not equip authored guard item: "+expected[slotIdx].ItemID);
                    }
                    return false;
                }
            }
            return true;
        }
    }
}
