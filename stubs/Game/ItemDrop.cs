// Stand-in for the game's ItemDrop: an item prefab's data, its kind, how it is held and its armour material.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Customization, Legs, Hands,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Trinket
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod,
            Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public Material m_armorMaterial;
        }
    }
}
