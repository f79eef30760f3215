/*
 * Describes a device access key, whose Key is filled by NewKey with 32 bytes from a cryptographic
 * random generator, encoded as Base64; UserId and Key never appear in JSON output.
 */
using System;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace BraleRia;

public class AccessKey
{
    [JsonProperty("id")]
    public long Id { get; set; }
    [JsonIgnore]
    public long UserId { get; set; }
    [JsonProperty("creation_date")]
    public DateTime CreationDate { get; set; }
    [JsonIgnore]
    public string Key { get; set; } = "";
    public void NewKey()
    {
        var bytes = new byte[32];
        using(var gen = RandomNumberGenerator.Create())
        {
            gen.GetBytes(bytes);
        }
        // 32 bytes encode to 44 Base64 characters.
        Key = Convert.ToBase64String(bytes);
    }
    [JsonProperty("device_name")]
    public string DeviceName { get; set; } = "";
}
