// Stand-in for Valheim's CookingStation, with a plain cooking step of its own, and the fields of
// Smelter. Not the game's code: the state lives in the ZDO under the keys the plugin reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class CookingStation : MonoBehaviour
{
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxFuel;
    public float m_secPerFuel;
    public bool m_requireFire;
    public bool m_useFuel;
    public bool m_useFueldWhileEmpty;
    public bool m_canOvercookItems;
    public ItemDrop m_overCookedItem;
    private ZNetView m_nview;

    public sealed class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime;
    }

    private enum Status { NotDone, Done, Burnt }

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update() => UpdateCooking();

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner() && GetFuel() + 1f <= m_maxFuel)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        }
    }

    // An item that has a conversion goes into the first empty slot.
    private void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        int slot = Enumerable.Range(0, m_slots.Length).FirstOrDefault(index => GetSlotItem(index).Length == 0, -1);
        if (m_nview.IsOwner() && slot >= 0 && GetConversion(itemName) != null)
        {
            SetSlot(slot, itemName, 0f, Status.NotDone, cheated);
        }
    }

    private void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = GetSlotItem(slot);
        cookedTime = zdo.GetFloat("slot" + slot, 0f);
        status = (Status)zdo.GetInt("slotstatus" + slot, 0);
        cheated = zdo.Get(ZDOVars.s_cheatedQueued + slot, false);
    }

    private void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
        zdo.Set(ZDOVars.s_cheatedQueued + slot, cheated);
    }

    // Shows the slot's item model; there is nothing to render here.
    private void RPC_SetSlotVisual(long sender, int slot, string item)
    {
    }

    private string GetSlotItem(int slot) => m_nview.GetZDO().GetString("slot" + slot, "");

    private ItemConversion GetConversion(string itemName) => m_conversion.FirstOrDefault(entry => entry.m_from.gameObject.name == itemName);

    /// <summary>
    /// The cooking step, as owner: fuel burns by elapsed game time while a slot is raw or the station burns
    /// fuel while empty, and a raw slot becomes done past its cook time, burnt past twice that where the station
    /// overcooks. A slot with no conversion is emptied.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCooking()
    {
        ZDO zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner())
        {
            return;
        }

        DateTime now = ZNet.instance.GetTime();
        float elapsed = (float)(now - new DateTime(zdo.GetLong(ZDOVars.s_startTime, now.Ticks))).TotalSeconds;
        zdo.Set(ZDOVars.s_startTime, now.Ticks);
        bool hasRaw = Enumerable.Range(0, m_slots.Length).Any(slot => GetSlotItem(slot).Length > 0 && zdo.GetInt("slotstatus" + slot, 0) == 0);
        if (m_useFuel && m_secPerFuel > 0f && (m_useFueldWhileEmpty || hasRaw))
        {
            zdo.Set(ZDOVars.s_fuel, Math.Max(0f, GetFuel() - elapsed / m_secPerFuel));
        }
        if (elapsed <= 0f || !(m_requireFire || (m_useFuel && GetFuel() > 0f && (m_useFueldWhileEmpty || hasRaw))))
        {
            return;
        }

        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            GetSlot(slot, out string item, out float time, out Status status, out bool cheated);
            if (item.Length == 0 || status != Status.NotDone)
            {
                continue;
            }

            ItemConversion conversion = GetConversion(item);
            time += elapsed;
            if (conversion == null)
            {
                SetSlot(slot, "", 0f, Status.NotDone, false);
            }
            else if (m_canOvercookItems && m_overCookedItem != null && time > conversion.m_cookTime * 2f)
            {
                SetSlot(slot, m_overCookedItem.gameObject.name, time, Status.Burnt, cheated);
            }
            else if (time > conversion.m_cookTime)
            {
                SetSlot(slot, conversion.m_to.gameObject.name, time, Status.Done, cheated);
            }
            else
            {
                SetSlot(slot, item, time, Status.NotDone, cheated);
            }
        }
    }
}

public sealed class Smelter : MonoBehaviour
{
    public string m_name;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxFuel;
    public int m_maxOre;

    public sealed class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}
