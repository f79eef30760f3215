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
        PasswordSalt = Convert.ToBase64String(bytes);
    }
    public string GetPasswordHash(string password)
    {
        string saltedPassword = password + PasswordSalt;
        using (var sha = SHA512.Create())
        {
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(saltedPassword)));
        }
    }
    public bool PasswordCorrect(string password)
    {
        string checkingAgainst = GetPasswordHash(password);
        return PasswordHash == checkingAgainst;
    }
}
