// Starts a small dedicated-server world with the plugin, bakes the food of a loaded and an unloaded
// stone oven, and prints where everything ended up.
using System;
using System.Linq;
using UnityEngine;

World.Start();
ZDO oven = World.Zdo(World.Place("piece_oven", new Vector3(2f, 0f, 0f)));
ZDO chest = World.Zdo(World.Place("piece_chest_wood", new Vector3(4f, 0f, 0f), ("BreadDough", 5), ("LoxPieUncooked", 3), ("Wood", 5), ("RawMeat", 2)));
ZDO emptyChest = World.Zdo(World.Place("piece_chest_wood", new Vector3(4f, 0f, 3f)));
World.Place("piece_cookingstation", new Vector3(0f, 0f, 3f));
GameObject farOven = World.Place("piece_oven", new Vector3(500f, 0f, 0f));
GameObject farChest = World.Place("piece_chest_wood", new Vector3(503f, 0f, 0f), ("BreadDough", 4), ("LoxPieUncooked", 2), ("Wood", 3));
World.Unload(farOven, farChest);

ZDO[] ovens = { oven, World.Zdo(farOven) };
ZDO[] chests = { chest, World.Zdo(farChest) };
// Matches by prefab name, so both the dough and the uncooked pie count as raw wherever they sit.
bool Raw(ItemDrop.ItemData item) => item.m_dropPrefab.name is "BreadDough" or "LoxPieUncooked";
// Runs until 600 s of game time, or until all four slot strings of both ovens join to "" and
// neither chest holds raw food.
while (Time.time < 600f && !(ovens.All(zdo => Slot(zdo, 0) + Slot(zdo, 1) + Slot(zdo, 2) + Slot(zdo, 3) == "")
    && chests.All(zdo => !World.Inventory(zdo).GetAllItems().Any(Raw))))
{
    // World.Run's default 0.5 s frame makes this two frames per loop.
    World.Run(1f);
}

Console.WriteLine($"After {Time.time:F0} s of game time (slot status 0 raw, 1 done, 2 burnt):");
Console.WriteLine($"Loaded oven   {Oven(oven)}");
Console.WriteLine($"  chest       {Items(chest)}");
Console.WriteLine($"  empty chest {Items(emptyChest)}");
Console.WriteLine($"Unloaded oven {Oven(ovens[1])}");
Console.WriteLine($"  chest       {Items(chests[1])}");
Console.WriteLine("On the ground: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<ItemDrop>().Select(drop => $"{drop.name} x{drop.m_itemData.m_stack}").DefaultIfEmpty("nothing")));

// The ZDO keys values by name and type, so this string under "slot" + n does not collide with the
// float cook time that CookingStation stores under the same name.
static string Slot(ZDO oven, int slot) => oven.GetString("slot" + slot, "");

static string Oven(ZDO oven)
{
    string[] slots = Enumerable.Range(0, 4).Select(slot => Slot(oven, slot).Length > 0 ? $"{Slot(oven, slot)} ({oven.GetInt("slotstatus" + slot, 0)})" : "-").ToArray();
    return $"[{string.Join(", ", slots)}] fuel {oven.GetFloat(ZDOVars.s_fuel, 0f):F2}";
}

// Reads the chest's ZDO rather than its Container, so the unloaded chest prints as well.
static string Items(ZDO chest) => string.Join(", ", World.Inventory(chest).GetAllItems().Select(item => $"{item.m_dropPrefab.name} x{item.m_stack}").DefaultIfEmpty("(empty)"));
