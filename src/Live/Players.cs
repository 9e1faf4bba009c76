/*
 * Builds the players JSON for the map: for each entry of ZNet's player list it writes the name,
 * the position, the weather at that position and a portrait key. The key comes from Portraits.Id.
 * It is given a Look read from the player's ZDO and two callbacks that read each asked-for gear
 * slot's item name and variant from that same ZDO through gearKeys and variantKeys.
 */
using System;
using System.Collections.Generic;
using MuninMap.Models;
using MuninMap.Util;
using UnityEngine;

namespace MuninMap.Live
{
    // The online players as the map shows them, read on the game's main thread from the player list and each
    // player's ZDO.
    internal static class Players
    {
        /// <summary>
        /// The body model index, skin and hair colours, and the hair and beard prefab names, as
        /// read from a player's ZDO.
        /// </summary>
        public struct Look { public int model; public Vector3 skin, hair; public string hairItem, beardItem; }

        // The ZDO key of the item in each of the slots Portraits.Id asks for.
        private static readonly Dictionary<string, string> gearKeys = new Dictionary<string, string>
        {
            { "helmet", "HelmetItem" }, { "chest", "ChestItem" }, { "legs", "LegItem" }, { "shoulder", "ShoulderItem" },
            { "utility", "UtilityItem" }, { "trinket", "TrinketItem" }, { "right", "RightItem" }, { "left", "LeftItem" },
            { "rightBack", "RightBackItem" }, { "leftBack", "LeftBackItem" }
        };
        /// <summary>
        /// Only these slots carry a variant; any other slot reads as variant 0.
        /// </summary>
        private static readonly Dictionary<string, string> variantKeys = new Dictionary<string, string>
        {
            { "shoulder", "ShoulderItemVariant" }, { "left", "LeftItemVariant" }, { "leftBack", "LeftBackItemVariant" }
        };

        /// <summary>"#rrggbb" from channels 0..1, clamped.</summary>
        public static string Hex(Vector3 c)
        {
            // Each channel is clamped, scaled to 0..255 and rounded: 0.5 gives 127.5, which rounds
            // to 128 and is written "80"; 1.2 clamps to "ff".
            string B(float v) { return ((int)Math.Round(Mathf.Clamp01(v) * 255f)).ToString("x2"); }
            return "#" + B(c.x) + B(c.y) + B(c.z);
        }

        // An item hash as its prefab name, "" for none.
        private static string ItemName(int hash)
        {
            // Without ObjectDB, or for a hash it does not know, the name is also empty.
            return hash == 0 ? "" : ObjectDB.instance?.GetItemPrefab(hash)?.name ?? "";
        }

        /// <summary>{"players":[…]}: each online player's name, position, weather there and portrait key.</summary>
        public static string Json()
        {
            var j = new JsonWriter(1024).BeginObject().Key("players").BeginArray();
            foreach (var p in ZNet.instance.GetPlayerList())
            {
                j.BeginObject().Prop("name", p.m_name)
                 .Key("pos").BeginArray().Value(p.m_position.x, 2).Value(p.m_position.y, 2).Value(p.m_position.z, 2).End();
                Weather.Now now;
                // A failed lookup still writes the key, as null, so every player object has the
                // same keys.
                if (Weather.At(p.m_position, out now))
                    j.Key("weather").BeginObject().Prop("name", now.name).Prop("wind", now.wind, 3).Prop("windDeg", now.windDeg, 1).End();
                else j.Key("weather").Raw("null");
                var zdo = ZDOMan.instance?.GetZDO(p.m_characterID);
                if (zdo == null) j.Key("portrait").Raw("null");
                else
                {
                    // Skin and hair fall back to white (1, 1, 1) when the ZDO holds no colour.
                    var look = new Look
                    {
                        model = zdo.GetInt("ModelIndex"), skin = zdo.GetVec3("SkinColor", Vector3.one),
                        hair = zdo.GetVec3("HairColor", Vector3.one),
                        hairItem = ItemName(zdo.GetInt("HairItem")), beardItem = ItemName(zdo.GetInt("BeardItem"))
                    };
                    string key;
                    // Every slot Portraits.Id asks for must be in gearKeys, or the lookup throws
                    // and the whole Json call fails.
                    j.Prop("portrait", Portraits.Id(look, slot => ItemName(zdo.GetInt(gearKeys[slot])),
                        slot => variantKeys.TryGetValue(slot, out key) ? zdo.GetInt(key) : 0));
                }
                j.End();
            }
            return j.End().End().ToString();
        }
    }
}
