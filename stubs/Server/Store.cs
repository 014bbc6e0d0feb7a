// Stands in for the game's web services: what the studio's servers keep (accounts, sessions, link
// codes, cloud saves, loot tickets, Shadow balances and purchases, reported events), held in memory
// and, when a file is named, written to it as JSON after every change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace MecaBestias.Server
{
    public sealed class Account
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string Salt { get; set; }
        public string Hash { get; set; }
        public int Shadow { get; set; }
        public List<string> Compras { get; set; } = new List<string>();
        // The cloud save: rev 0 and an empty save until the first upload.
        public string Save { get; set; } = "";
        public int Rev { get; set; }
        public string Version { get; set; } = "";
        public string Build { get; set; } = "";
        public string Plataforma { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        // Loot tickets issued to this account, by serial, and the serials checked as fairly rolled.
        public Dictionary<string, Boleto> Boletos { get; set; } = new Dictionary<string, Boleto>();
        public List<string> Verificadas { get; set; } = new List<string>();
        public List<JsonElement> Eventos { get; set; } = new List<JsonElement>();
    }

    public sealed class Boleto
    {
        public double U { get; set; }
        public int Seed { get; set; }
        public long Issued { get; set; }
        // The use reported for it; null while unused.
        public JsonElement? Uso { get; set; }
    }

    public sealed class Token
    {
        // "access", "refresh" or "game" (a machine linked by code).
        public string Kind { get; set; }
        public string AccountId { get; set; }
        // Unix seconds; 0 never expires.
        public double Expires { get; set; }
    }

    public sealed class LinkCode
    {
        public string Secret { get; set; }
        public string Plataforma { get; set; }
        public double Expires { get; set; }
        // Set once a signed-in user approves the code.
        public string AccountId { get; set; }
    }

    public sealed class Data
    {
        public string ApiKey { get; set; }
        public Dictionary<string, Account> Accounts { get; set; } = new Dictionary<string, Account>();
        public Dictionary<string, Token> Tokens { get; set; } = new Dictionary<string, Token>();
        public Dictionary<string, LinkCode> Links { get; set; } = new Dictionary<string, LinkCode>();
        public List<JsonElement> Analitica { get; set; } = new List<JsonElement>();
    }

    /// <summary>
    /// One store for the whole process, shared by every server started in it. Callers hold Lock
    /// while they read or change it and call Changed after a change.
    /// </summary>
    public static class Store
    {
        public const int AccessSeconds = 3600;
        public const int LinkSeconds = 600;
        public const int RefreshReuseSeconds = 10;
        public static readonly object Lock = new object();
        public static Data D = New();
        static string file;

        static Data New() { return new Data { ApiKey = Random(24) }; }

        /// <summary>Keeps the data in this file from now on, loading what it already holds.</summary>
        public static void UseFile(string path)
        {
            lock (Lock)
            {
                file = string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path);
                if (file != null && File.Exists(file)) D = JsonSerializer.Deserialize<Data>(File.ReadAllText(file)) ?? New();
                if (string.IsNullOrEmpty(D.ApiKey)) D.ApiKey = Random(24);
            }
        }

        public static void Changed()
        {
            if (file == null) return;
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(D));
            File.Move(tmp, file, true);
        }

        public static double Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0; }

        /// <summary>Random lowercase hex text of n bytes.</summary>
        public static string Random(int n) { return Convert.ToHexString(RandomNumberGenerator.GetBytes(n)).ToLowerInvariant(); }

        public static string Norm(string email) { return (email ?? "").Trim().ToLowerInvariant(); }

        public static Account ByEmail(string email)
        {
            string e = Norm(email);
            foreach (Account a in D.Accounts.Values)
                if (a.Email == e) return a;
            return null;
        }

        public static Account Create(string email, string password)
        {
            string e = Norm(email);
            int at = e.IndexOf('@');
            if (at <= 0 || at == e.Length - 1 || e.Contains(' ')) throw new ArgumentException("Correo no válido.");
            if (password == null || password.Length < 6) throw new ArgumentException("La contraseña necesita al menos 6 caracteres.");
            if (ByEmail(e) != null) throw new InvalidOperationException("Ya existe una cuenta con ese correo.");
            Account a = new Account { Id = Guid.NewGuid().ToString(), Email = e, Salt = Random(16) };
            a.Hash = HashPassword(password, a.Salt);
            D.Accounts[a.Id] = a;
            Changed();
            return a;
        }

        public static Account CheckPassword(string email, string password)
        {
            Account a = ByEmail(email);
            if (a == null || password == null) return null;
            byte[] want = Convert.FromHexString(a.Hash);
            byte[] got = Convert.FromHexString(HashPassword(password, a.Salt));
            return CryptographicOperations.FixedTimeEquals(want, got) ? a : null;
        }

        static string HashPassword(string password, string salt)
        {
            return Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromHexString(salt), 100000, HashAlgorithmName.SHA256, 32));
        }

        public static string Issue(string kind, Account a, double seconds)
        {
            string t = Random(32);
            D.Tokens[t] = new Token { Kind = kind, AccountId = a.Id, Expires = seconds > 0 ? Now() + seconds : 0 };
            return t;
        }

        /// <summary>The account a live token of this kind belongs to, or null.</summary>
        public static Account Holder(string token, string kind)
        {
            if (string.IsNullOrEmpty(token) || !D.Tokens.TryGetValue(token, out Token t) || t.Kind != kind) return null;
            if (t.Expires > 0 && Now() >= t.Expires) return null;
            return D.Accounts.TryGetValue(t.AccountId, out Account a) ? a : null;
        }

        public static string NewLinkCode()
        {
            // Six characters without the ones easily misread (0/O, 1/I).
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            double now = Now();
            List<string> old = new List<string>();
            foreach (KeyValuePair<string, LinkCode> kv in D.Links)
                if (kv.Value.Expires <= now) old.Add(kv.Key);
            foreach (string k in old) D.Links.Remove(k);
            string code;
            do
            {
                char[] c = new char[6];
                for (int i = 0; i < c.Length; i++) c[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
                code = new string(c);
            }
            while (D.Links.ContainsKey(code));
            return code;
        }

        /// <summary>Codes are typed by people: case, spaces and the dash shown by the game don't count.</summary>
        public static string NormCode(string code)
        {
            return (code ?? "").Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
        }

        /// <summary>A signed-in account approves a pending code. False when it is unknown, expired or already taken.</summary>
        public static bool Approve(string code, Account a)
        {
            if (a == null || !D.Links.TryGetValue(NormCode(code), out LinkCode l) || l.Expires <= Now() || l.AccountId != null) return false;
            l.AccountId = a.Id;
            Changed();
            return true;
        }
    }
}
