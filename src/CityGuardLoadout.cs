/*
 * Moves a city guard's equipped items one step toward a nine-slot authored loadout, where each
 * array index is an EquipmentSlotIDs value. It first confirms that every slot with an expected
 * item exists, then walks the slots in index order. It stops after destroying the first wrong item
 * or equipping the first missing one, and returns false whenever it made a change or the inventory
 * or equipment is absent. It returns true only when no slot needed any work.
 */
using System;
using UnityEngine;

namespace OpenCierzo {
    // Brings a city guard's equipped items in line with its authored loadout.
    internal static class CityGuardLoadout {
        internal static bool Reconcile(Character body,Equipment[] expected) {
            CityGuardAppearance.RequireGuard(body);
            // A null array or any length other than nine throws before anything is touched.
            if (expected==null || expected.Length != 9) { throw new InvalidOperationException("Incomplete guard loadout."); }
            CharacterInventory inventory=body.Inventory;
            if (!inventory || !inventory.Equipment) { return false; }
            // Authored two-handed weapons store their item in RightHand beside a
            // LeftHand blocking alias, so the weapon must not be treated as an
            // unexpected off-hand item.
            CharacterEquipment equipment=inventory.Equipment;
            // Checked in a separate pass, so a missing required slot throws before any item is
            // destroyed or equipped.
            for (int s=0;s<expected.Length;s++) {
                if (expected[s] && !equipment.GetMatchingSlot((EquipmentSlot.EquipmentSlotIDs)s)) {
                    throw new InvalidOperationException("Guard "+body.UID+" requires unavailable equipment slot "+(EquipmentSlot.EquipmentSlotIDs)s+".");
                }
            }
            for (int slotIndex=0;slotIndex<expected.Length;slotIndex++) {
                EquipmentSlot slot=equipment.GetMatchingSlot((EquipmentSlot.EquipmentSlotIDs)slotIndex);
                // A slot the equipment lacks is skipped; the first pass has already ensured that
                // no expected item needed it.
                if (!slot) { continue; }
                Equipment current=slot.EquippedItem;
                const int offHandAlias=(int)EquipmentSlot.EquipmentSlotIDs.LeftHand;
                const int mainHand=(int)EquipmentSlot.EquipmentSlotIDs.RightHand;
                EquipmentSlot authoritativeWeaponSlot=equipment.GetMatchingSlot((EquipmentSlot.EquipmentSlotIDs)mainHand);
                // Example: the expected RightHand item is a two-handed weapon with the same ItemID
                // as current, LeftHand expects nothing, and the RightHand slot holds that same
                // current object. The LeftHand entry is then kept instead of being destroyed as an
                // extra item.
                if (slotIndex==offHandAlias && !expected[slotIndex] && current
                    && expected[mainHand] && expected[mainHand].TwoHanded
                    && current.TwoHanded && current.EquipSlot==EquipmentSlot.EquipmentSlotIDs.RightHand
                    && current.ItemID==expected[mainHand].ItemID
                    && authoritativeWeaponSlot && authoritativeWeaponSlot.EquippedItem==current) {
                    if (current.OwnerCharacter!=body) { throw new InvalidOperationException("Guard equipment ownership mismatch."); }
                    continue;
                }
                // Covers both an item where none is expected and a different ItemID. Ownership is
                // confirmed, one item is destroyed, and later slots are left for a later call.
                if (current && (!expected[slotIndex] || current.ItemID!=expected[slotIndex].ItemID)) {
                    if (current.OwnerCharacter!=body) { throw new InvalidOperationException("Guard equipment ownership mismatch."); }
                    ItemManager.Instance.DestroyItem(current.UID);
                    return false;
                }
                if (!current && expected[slotIndex]) {
                    // Equipping a single missing item also ends the pass with false. If
                    // instantiation fails, it throws instead.
                    if (!inventory.EquipInstantiate(expected[slotIndex])) {
                        throw new InvalidOperationException("Could not equip authored guard item: "+expected[slotIndex].ItemID);
                    }
                    return false;
                }
            }
            return true;
        }
    }
}
