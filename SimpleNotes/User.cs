// Users
namespace SimpleNotes;
using System;
using System.Security.Cryptography;
using System.Text;
using LiteDB;

/// <summary>
/// Stores a user with a base64 salt and a hash that is either marked PBKDF2 output or legacy
/// SHA-512.
/// </summary>
public class User
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string Salt { get; set; } = "";
    public string HashedPassword { get; set; } = "";

    // Manipulating users
    public static bool ValidUser(ILiteCollection<User> users, string username, string password)
    {
        // If there are no users, make i valid and add the user
        if (users.Count() == 0)
        {
			// The first login against an empty collection registers that user, so it fails only
			// when AddUser rejects the name or password.
			return AddUser(users, username, password);
        }
        var u = FindUser(users, username);
        if (u == null)
        {
            return false;
        }
        if (!u.CorrectPassword(password))
        {
            return false;
        }
        // A password kept from before PBKDF2 gets the slow hash now that it is known
        if (!u.HashedPassword.StartsWith(SlowHashMark))
        {
            // SetPassword draws a new salt, so the record must be saved right after or the stored
            // hash stops matching.
            u.SetPassword(password);
            users.Update(u);
        }
        return true;
    }

    // Hashes marked with this were made by PBKDF2, the others are a single SHA-512 pass
    const string SlowHashMark = "pbkdf2:";

    // PBKDF2 with many rounds, so a hash that leaks is slow to brute-force
    string SlowHash(string password)
    {
        // Salt is decoded from base64, then 210000 iterations of SHA-512 yield 64 bytes, base64
        // encoded behind the mark.
        return SlowHashMark + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(Salt), 210000, HashAlgorithmName.SHA512, 64));
    }

    public bool CorrectPassword(string password)
    {
        var saltedPassword = Salt + password;
        // The legacy branch hashes the salt string followed by the password as UTF-8; the slow
        // branch takes only the password.
        var hash = HashedPassword.StartsWith(SlowHashMark) ? SlowHash(password) : Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(saltedPassword)));
        return HashedPassword == hash;
    }

    public static bool ValidPassword(string password)
    {
        // Counts UTF-16 characters, so eleven characters fail and twelve pass.
        return password.Length >= 12;
    }

    public void SetPassword(string password)
    {
        // 32 bytes encode to a 44-character base64 string.
        var saltBytes = RandomNumberGenerator.GetBytes(32); // set bytes of salt
        Salt = Convert.ToBase64String(saltBytes);
        this.HashedPassword = SlowHash(password);
    }

    public static User? FindUser(ILiteCollection<User> users, string username)
    {
        return users.FindOne(x => x.Username == username);
    }

    // return false on fail
	public static bool AddUser(ILiteCollection<User> users, string username, string password)
    {
		// No colons, they will break authorization header
		if (username.Contains(':')) return false;

        // An existing username makes the call return false, so duplicates are never inserted.
        if (FindUser(users, username) == null)
        {
            var newUser = new User();
            newUser.Username = username;
            // A too-short password returns before Insert, so nothing is stored.
            if (!ValidPassword(password))
            {
                return false;
            }
            newUser.SetPassword(password);
            users.Insert(newUser);
            return true;
        }
        return false;
    }

	public static bool ChangePassword(ILiteCollection<User> users, string username, string oldPassword, string newPassword)
    {
        var user = FindUser(users, username);
        if (user == null)
        {
            return false;
        }
		// The old password must verify under whichever hash format is stored before any change is
		// made.
		if (!user.CorrectPassword(oldPassword))
        {
            return false;
        }
        if (!ValidPassword(newPassword))
        {
            return false;
        }
		user.SetPassword(newPassword);
		users.Update(user);

        return true;
    }
}
