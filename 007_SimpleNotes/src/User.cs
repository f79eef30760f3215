// Users
namespace SimpleNotes;
using System;
using System.Security.Cryptography;
using System.Text;
using LiteDB;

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
			return AddUser(users, username, password);
        }
        var u = FindUser(users, username);
        if (u == null)
        {
            return false;
        }
        return u.CorrectPassword(password);
    }

    public bool CorrectPassword(string password)
    {
        var saltedPassword = Salt + password;
        var hash = Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(saltedPassword)));
        return HashedPassword == hash;
    }

    public static bool ValidPassword(string password)
    {
        return password.Length >= 12;
    }

    public void SetPassword(string password)
    {
        var saltBytes = RandomNumberGenerator.GetBytes(32); // set bytes of salt
        Salt = Convert.ToBase64String(saltBytes);
        var saltedPassword = Salt + password;
        this.HashedPassword = Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(saltedPassword)));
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

        if (FindUser(users, username) == null)
        {
            var newUser = new User();
            newUser.Username = username;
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
