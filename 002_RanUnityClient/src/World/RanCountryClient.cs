/*
 * Keeps the player's continent and country as the server reports them, and a country list read
 * once from a JSON resource. The client asks for a change with Set, and the server's answer
 * arrives through Handle. Only a successful answer updates the stored values and raises Changed.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The player's country — NET_COUNTRY_* messages. Continent 0 /
    /// Country 0 is "no country", not a selectable row.
    ///
    /// The country list is loaded from Resources/Data/countries.
    /// </summary>
    public static class RanCountryClient
    {
        public sealed class Country
        {
            public int Id;
            public int Continent;
            public string Name = string.Empty;
            public string Flag = string.Empty;
        }

        /// <summary>
        /// Field names match the JSON keys JsonUtility reads; only id, name, continent and flag are
        /// copied into Country.
        /// </summary>
        [Serializable] private sealed class CountryJson { public int id; public string name; public string nameKey; public string miniKey; public string flag; public int continent; }
        [Serializable] private sealed class ContinentJson { public int id; public string name; public string file; public int countries; }
        /// <summary>
        /// Root of the JSON document; the continents array is parsed but never read.
        /// </summary>
        [Serializable] private sealed class File { public int version; public ContinentJson[] continents; public CountryJson[] countries; }

        private static readonly List<Country> all = new();
        private static bool loaded;

        public static int Continent { get; private set; }
        public static int Country_ { get; private set; }

        public static event Action Changed;

        /// <summary>
        /// The first read of All triggers the resource load.
        /// </summary>
        public static IReadOnlyList<Country> All { get { EnsureLoaded(); return all; } }

        /// <summary>
        /// Linear scan of the loaded list; returns an empty string when no row has the id.
        /// </summary>
        public static string NameOf(int countryId)
        {
            EnsureLoaded();
            foreach (var c in all) if (c.Id == countryId) return c.Name;
            return string.Empty;
        }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            // Set before loading, so a missing asset or an unparsable file leaves the list empty
            // for the session and is not retried.
            loaded = true;
            var asset = Resources.Load<TextAsset>("Data/countries");
            if (asset == null) { Debug.Log("[RanCountryClient] no Data/countries.json (EP9 country system, not in EP1)."); return; }
            var parsed = JsonUtility.FromJson<File>(asset.text);
            if (parsed?.countries == null) return;
            foreach (var r in parsed.countries)
                all.Add(new Country { Id = r.id, Name = r.name, Continent = r.continent, Flag = r.flag });
            Debug.Log($"[RanCountryClient] {all.Count} selectable countries loaded.");
        }

        /// <summary>NET_COUNTRY_SET_CF, the client's own ask.</summary>
        public static void Set(int continentId, int countryId)
        {
            if (NetworkManager.Instance == null) return;
            // Body layout: bytes 0–3 hold the continent and bytes 4–7 the country, in
            // BitConverter's machine byte order.
            byte[] body = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(continentId), 0, body, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(countryId), 0, body, 4, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9721u, body));
        }

        /// <summary>Returns true when handled.</summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_COUNTRY_INFO:
                    // A short payload is still claimed as handled, so no other handler receives
                    // it.
                    if (payload == null || payload.Length < 8) return true;
                    Continent = BitConverter.ToInt32(payload, 0);
                    Country_ = BitConverter.ToInt32(payload, 4);
                    Changed?.Invoke();
                    return true;

                case NetMsgType.NET_MSG_COUNTRY_SET_FB:
                    // A failed answer carries the unchanged values — never adopt
                    // them on failure.
                    if (payload == null || payload.Length < 9) return true;
                    // Byte 0 is the success flag; on success the new continent and country follow
                    // at offsets 1 and 5.
                    if (payload[0] != 0)
                    {
                        Continent = BitConverter.ToInt32(payload, 1);
                        Country_ = BitConverter.ToInt32(payload, 5);
                        // Country_ is assigned before NameOf runs, so the notice names the new
                        // country.
                        RanHudMobile.Instance?.ShowNotice(Tr.F("ตั้งประเทศเป็น {0} แล้ว", NameOf(Country_)));
                        Changed?.Invoke();
                    }
                    else RanHudMobile.Instance?.ShowNotice(Tr.T("ตั้งประเทศไม่สำเร็จ"));
                    return true;
            }
            return false;
        }
    }
}
