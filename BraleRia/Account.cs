/*
 * Holds an account and checks passwords against a stored salted hash. PasswordSalt must already be
 * set, as by NewSalt, before hashing. PasswordCorrect picks the hashing scheme from the stored
 * hash's prefix, so hashes made with the single SHA-512 pass still verify alongside PBKDF2 ones.
 */
using System;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace BraleRia;

public class Account
{
    [JsonProperty("id")]
    public long Id { get; set; }
    [JsonProperty("username")]
    public string Username { get; set; }
    [JsonIgnore]
    public string PasswordHash { get; set; }
    [JsonIgnore]
    public string PasswordSalt { get; set; }
    [JsonIgnore]
    public long BlockCount { get; set; }
    public void NewSalt()
    {
        var bytes = new byte[64];
        using(var gen = RandomNumberGenerator.Create())
        {
            gen.GetBytes(bytes);
        }
        // 64 random bytes give an 88-character Base64 salt.
        PasswordSalt = Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// Hashes marked with this were made by PBKDF2; the others are a single SHA-512 pass.
    /// </summary>
    public const string SlowHashMark = "pbkdf2:";
    /// <summary>
    /// PBKDF2 with many rounds, so a hash that leaks is slow to brute-force; with slow false, the
    /// single SHA-512 pass that hashes stored before hold.
    /// </summary>
    public string GetPasswordHash(string password, bool slow = true)
    {
        if (slow)
        {
            // The salt is decoded from Base64 here. Both schemes yield 88 Base64 characters, so
            // only this prefix tells them apart.
            return SlowHashMark + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(PasswordSalt), 210000, HashAlgorithmName.SHA512, 64));
        }
        // The salt is appended as its Base64 text, not as decoded bytes.
        string saltedPassword = password + PasswordSalt;
        using (var sha = SHA512.Create())
        {
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(saltedPassword)));
        }
    }
    public bool PasswordCorrect(string password)
    {
        // PasswordHash must not be null here. A hash without the mark is recomputed with the
        // single pass, so the comparison uses the same scheme that made it.
        string checkingAgainst = GetPasswordHash(password, PasswordHash.StartsWith(SlowHashMark));
        return PasswordHash == checkingAgainst;
    }
}
