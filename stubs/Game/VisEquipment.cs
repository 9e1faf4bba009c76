// Stand-in for the game's VisEquipment: the body model and skin of a character, and the copies of its items' attach
// points hung under its joints.
using System;
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public PlayerModel[] m_models = new PlayerModel[0];
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet, m_rightHand, m_leftHand, m_backShield, m_backMelee;
    public List<GameObject> m_shoulderItemInstances;
    public GameObject m_leftItemInstance, m_leftBackItemInstance;

    private enum Slot { Hair, Beard, Helmet, Chest, Legs, Shoulder, Utility, Trinket, Right, Left, RightBack, LeftBack }
    private const int Slots = 12;
    private int[] hash = new int[Slots], variant = new int[Slots];
    private List<GameObject>[] copies = new List<GameObject>[Slots];

    // A copy made by Instantiate starts bare, with nothing set or hung.
    protected override void OnCopied()
    {
        hash = new int[Slots];
        variant = new int[Slots];
        copies = new List<GameObject>[Slots];
    }

    // The last int of the setters is accepted and not used.
    public void SetHairItem(int hash) { Set(Slot.Hair, hash, 0); }
    public void SetBeardItem(int hash) { Set(Slot.Beard, hash, 0); }
    public void SetHelmetItem(int hash) { Set(Slot.Helmet, hash, 0); }
    public void SetChestItem(int hash) { Set(Slot.Chest, hash, 0); }
    public void SetLegItem(int hash) { Set(Slot.Legs, hash, 0); }
    public void SetShoulderItem(int hash, int variant, int unused) { Set(Slot.Shoulder, hash, variant); }
    public void SetUtilityItem(int hash) { Set(Slot.Utility, hash, 0); }
    public void SetRightItem(int hash, int unused) { Set(Slot.Right, hash, 0); }
    public void SetLeftItem(int hash, int variant, int unused) { Set(Slot.Left, hash, variant); }
    public void SetRightBackItem(int hash, int unused) { Set(Slot.RightBack, hash, 0); }
    public void SetLeftBackItem(int hash, int variant, int unused) { Set(Slot.LeftBack, hash, variant); }
    public void SetTrinketItem(string name) { Set(Slot.Trinket, string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode(), 0); }

    private void Set(Slot slot, int hash, int variant) { this.hash[(int)slot] = hash; this.variant[(int)slot] = variant; }

    // Dresses the body and hangs fresh copies of every set item, removing the ones hung before.
    public void UpdateVisuals()
    {
        UpdateBody();
        for (var i = 0; i < Slots; i++)
        {
            if (copies[i] != null) foreach (var c in copies[i]) DestroyImmediate(c);
            copies[i] = Hang((Slot)i, hash[i]);
        }
        m_shoulderItemInstances = copies[(int)Slot.Shoulder];
        m_leftItemInstance = First(copies[(int)Slot.Left]);
        m_leftBackItemInstance = First(copies[(int)Slot.LeftBack]);
    }

    private static GameObject First(List<GameObject> l) => l != null && l.Count > 0 ? l[0] : null;

    private static GameObject Prefab(int hash) => hash == 0 || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(hash);

    // The chosen model's mesh, and a copy of its material with the skin colour and the worn chest and leg sheets.
    private void UpdateBody()
    {
        if (m_bodyModel == null || m_models == null || m_models.Length == 0) return;
        var model = m_models[Mathf.Clamp(m_modelIndex, 0, m_models.Length - 1)];
        m_bodyModel.sharedMesh = model.m_mesh;
        if (model.m_baseMaterial == null) return;
        var mat = new Material(model.m_baseMaterial);
        mat.SetColor("_SkinColor", new Color(m_skinColor.x, m_skinColor.y, m_skinColor.z));
        Sheet(mat, hash[(int)Slot.Chest], "_ChestTex");
        Sheet(mat, hash[(int)Slot.Legs], "_LegsTex");
        m_bodyModel.sharedMaterial = mat;
    }

    private static void Sheet(Material mat, int hash, string prop)
    {
        var armour = Prefab(hash)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_armorMaterial;
        var tex = armour != null && armour.HasProperty(prop) ? armour.GetTexture(prop) : null;
        if (tex != null) mat.SetTexture(prop, tex);
    }

    private Transform Joint(Slot slot)
    {
        switch (slot)
        {
            case Slot.Hair: case Slot.Beard: case Slot.Helmet: return m_helmet;
            case Slot.Right: return m_rightHand;
            case Slot.Left: return m_leftHand;
            case Slot.RightBack: return m_backMelee;
            case Slot.LeftBack: return m_backShield;
            default: return null;
        }
    }

    // Copies the item's "attach" child under the slot's joint (the root when it has none), and every
    // "attach_skin..." child under the root.
    private List<GameObject> Hang(Slot slot, int hash)
    {
        var list = new List<GameObject>();
        var prefab = Prefab(hash);
        if (prefab == null) return list;
        var joint = Joint(slot);
        if (joint == null) joint = transform;
        var attach = prefab.transform.Find("attach");
        if (attach != null) list.Add(Instantiate(attach.gameObject, joint));
        for (var i = 0; i < prefab.transform.childCount; i++)
        {
            var c = prefab.transform.GetChild(i);
            if (c.name.StartsWith("attach_skin", StringComparison.Ordinal)) list.Add(Instantiate(c.gameObject, transform));
        }
        return list;
    }
}
