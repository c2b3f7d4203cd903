// The host's part: starts the stand-in game as a server, loads the plugin as BepInEx does, places
// pieces and runs frames. The example and the tests both build their worlds with these methods.
using AutoOven;
using UnityEngine;

public static class World
{
    public static readonly Vector3 PlayerPosition = new Vector3(0f, 0f, 0f);

    /// <summary>A new world with the plugin loaded on a GameObject, and the given number of players beside PlayerPosition.</summary>
    public static AutoOvenPlugin Start(bool isServer = true, int players = 1)
    {
        PlayerLoop.Reset();
        AutoOvenPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<AutoOvenPlugin>();
        GameContent.Start(isServer);
        for (int player = 1; player <= players; player++)
        {
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Player" + player, m_position = PlayerPosition, m_characterID = new ZDOID(1000 + player, 1) });
        }
        return plugin;
    }

    /// <summary>Places a prefab; a chest gets the given items.</summary>
    public static GameObject Place(string prefab, Vector3 position, params (string item, int amount)[] items)
    {
        GameObject placed = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
        foreach ((string item, int amount) in items)
        {
            ItemDrop.ItemData data = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_stack = amount;
            placed.GetComponent<Container>().GetInventory().AddItem(data);
        }
        return placed;
    }

    /// <summary>Unloads an area: its instances are destroyed, their ZDOs stay.</summary>
    public static void Unload(params GameObject[] placed)
    {
        foreach (GameObject piece in placed)
        {
            Object.Destroy(piece);
        }
    }

    public static void Run(float seconds, float frame = 0.5f)
    {
        for (float time = 0f; time < seconds; time += frame)
        {
            PlayerLoop.RunFrame(frame);
        }
    }

    /// <summary>A chest's inventory as its ZDO holds it, loaded or not.</summary>
    public static Inventory Inventory(ZDO chest)
    {
        Inventory inventory = new Inventory("", null, 5, 2);
        byte[] saved = chest.GetByteArray(ZDOVars.s_items, null);
        if (saved != null)
        {
            inventory.Load(new ZPackage(saved));
        }
        return inventory;
    }

    public static ZDO Zdo(GameObject placed) => placed.GetComponent<ZNetView>().GetZDO();
}
