// Stand-in for the game's start and content: a fresh world (ZDOMan, ZNet, ZNetScene, ObjectDB) with the
// prefabs the example and the tests place. Not the game's data; names follow the game's, values are plain.
using UnityEngine;

public static class GameContent
{
    /// <summary>Starts a new game world, as a dedicated server or as a client, with its prefabs registered.</summary>
    public static void Start(bool isServer)
    {
        new ZDOMan(isServer ? 1L : 2L);
        new ZNet(isServer);
        new ObjectDB();
        new ZNetScene();
        foreach (string item in new[] { "BreadDough", "Bread", "LoxPieUncooked", "LoxPie", "Wood", "Coal", "RawMeat", "CookedMeat" })
        {
            ItemDrop drop = Prefab(item).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + item.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = 20;
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            ObjectDB.instance.m_items.Add(drop.gameObject);
        }

        CookingStation oven = Station("piece_oven", 4, ("BreadDough", "Bread", 20f), ("LoxPieUncooked", "LoxPie", 30f));
        oven.m_fuelItem = Item("Wood");
        oven.m_maxFuel = 4;
        oven.m_secPerFuel = 60f;
        oven.m_useFuel = true;
        oven.m_canOvercookItems = true;
        oven.m_overCookedItem = Item("Coal");
        Station("piece_cookingstation", 2, ("RawMeat", "CookedMeat", 10f)).m_requireFire = true;

        Container chest = Prefab("piece_chest_wood").AddComponent<Container>();
        chest.m_name = "$piece_chestwood";
        chest.m_width = 5;
        chest.m_height = 2;
    }

    private static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

    private static CookingStation Station(string name, int slots, params (string from, string to, float time)[] conversions)
    {
        CookingStation station = Prefab(name).AddComponent<CookingStation>();
        station.m_slots = new Transform[slots];
        foreach ((string from, string to, float time) in conversions)
        {
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item(from), m_to = Item(to), m_cookTime = time });
        }
        return station;
    }

    // A prefab template stays inactive, out of the scene's reach; the ones with a ZDO are in ZNetScene.
    private static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>();
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }
}
