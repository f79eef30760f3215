/*
 * Holds a note's title and body, both empty by default, serialized to JSON under the keys title,
 * body and id.
 */
namespace SimpleNotes;

using Newtonsoft.Json;
using LiteDB;
using System.Web;
using Seltezo.WebServer;

public class Note
{
    [JsonProperty("title")]
    public string Title { get; set; } = "";
    [JsonProperty("body")]
    public string Body { get; set; } = "";
    public Note() {}
    public Note(string title, string body)
    {
        Title = title;
        Body = body;
    }
    [JsonProperty("id")]
    public long Id { get; set; }
}
