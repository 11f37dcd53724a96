// Stands in for the game server that the client talks to. It is NOT the real game server.
// Store.cs: accounts and characters, kept in <data>/accounts.json (loaded at start, saved on
// each change). Callers hold Store.Lock around every use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GameServer
{
    public sealed partial class Character
    {
        public int ChaNum { get; set; }
        public string Name { get; set; } = "";
        public int Class { get; set; }
        public int School { get; set; }
        public int Sex { get; set; }
        public int Face { get; set; }
        public int Hair { get; set; }
        public int HairColor { get; set; }
        public int Level { get; set; } = 1;
        public int Hp { get; set; } = 100;
        public int MaxHp { get; set; } = 100;
        public int Mp { get; set; } = 50;
        public int MaxMp { get; set; } = 50;
        public int Sp { get; set; } = 50;
        public int MaxSp { get; set; } = 50;
        // Stat names as the client's join parser (HandleCharacterJoinFeedback) names them.
        public int Power { get; set; } = 5;
        public int Strength { get; set; } = 5;
        public int Stamina { get; set; } = 5;
        public int Vitality { get; set; } = 5;
        public int Spirit { get; set; } = 5;
        public int StatPoint { get; set; }
        public int Money { get; set; }
        public int TALiving { get; set; }
        public long Exp { get; set; }
        public long MaxExp { get; set; } = 100;
        public int MaxCp { get; set; }
        // Worn items: main id 0 and sub id -1 mean nothing worn.
        public int WeaponMid { get; set; }
        public int WeaponSid { get; set; } = -1;
        public int UpperMid { get; set; }
        public int UpperSid { get; set; } = -1;
        public int LowerMid { get; set; }
        public int LowerSid { get; set; } = -1;
        public int FootMid { get; set; }
        public int FootSid { get; set; } = -1;
        public int HeadMid { get; set; }
        public int HeadSid { get; set; } = -1;
        public int MapId { get; set; } = 2;   // w_school_01, the client's fallback map
        public int GateId { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public sealed partial class Account
    {
        public string User { get; set; } = "";
        public string Salt { get; set; } = "";
        public string PassHash { get; set; } = "";
        public List<Character> Characters { get; set; } = new List<Character>();
    }

    public sealed partial class StoreData
    {
        public int NextChaNum { get; set; } = 1;
        public List<Account> Accounts { get; set; } = new List<Account>();
    }

    public static partial class Store
    {
        public const int MaxCharacters = 3;
        public static readonly object Lock = new object();
        private static string file;
        private static StoreData data = new StoreData();
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };

        public static void Load(string dir)
        {
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, "accounts.json");
            if (File.Exists(file))
                data = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(file)) ?? new StoreData();
            Console.WriteLine($"data {Path.GetFullPath(file)}: {data.Accounts.Count} account(s), " +
                              $"{data.Accounts.Sum(a => a.Characters.Count)} character(s)");
        }

        public static void Save()
        {
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json));
            File.Move(tmp, file, true);
        }

        /// <summary>
        /// The bytes the login field carries for a password: ASCII ('?' for anything else), at most
        /// 20 bytes (RanTeaCipher.EncryptFixedString(p, 21) keeps 20), trailing zeros trimmed.
        /// </summary>
        public static byte[] WirePassword(string password)
        {
            byte[] b = Encoding.ASCII.GetBytes(password ?? "");
            int n = Math.Min(b.Length, 20);
            while (n > 0 && b[n - 1] == 0) n--;
            return b.AsSpan(0, n).ToArray();
        }

        internal static string Hash(string salt, byte[] wirePassword) =>
            Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(salt).Concat(wirePassword).ToArray()));

        public static Account Find(string user) =>
            data.Accounts.FirstOrDefault(a => string.Equals(a.User, user, StringComparison.OrdinalIgnoreCase));

        public static bool CheckPassword(Account a, byte[] wirePassword) =>
            a != null && wirePassword != null && a.PassHash == Hash(a.Salt, wirePassword);

        /// <summary>Creates the account; null if the name is taken.</summary>
        public static Account CreateAccount(string user, byte[] wirePassword)
        {
            if (Find(user) != null) return null;
            string salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            var a = new Account { User = user, Salt = salt, PassHash = Hash(salt, wirePassword) };
            data.Accounts.Add(a);
            Save();
            return a;
        }

        public static bool NameTaken(string name) =>
            data.Accounts.Any(a => a.Characters.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)));

        public static Character AddCharacter(Account a, Character c)
        {
            c.ChaNum = data.NextChaNum++;
            a.Characters.Add(c);
            Save();
            return c;
        }

        public static void RemoveCharacter(Account a, Character c)
        {
            a.Characters.Remove(c);
            Save();
        }
    }
}
