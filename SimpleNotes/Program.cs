/*
 * Runs a small multi-user notes web app on LiteDB. The database holds a users collection and one
 * notes collection per user. An HTML form interface serves "/" and "/delete", a JSON interface
 * serves "/api/note", and "/adduser" and "/changepassword" manage accounts. Every route goes on
 * one RouteServer, which is wrapped in a BasicAuthServer given User.ValidUser as its credential
 * check. Handlers find the caller's notes by decoding the user name from the Authorization header
 * again through GetUserName and GetNotes. Pages are built by string formatting, with user text
 * passed through HtmlEncode or HtmlAttributeEncode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LiteDB;
using System.Text;
using Seltezo.WebServer;
using System.Web;

namespace SimpleNotes;

public static class Program
{
    /// <summary>
    /// Page template: {0} is the title, used in both the title element and the heading; {1} is body
    /// HTML inserted as is; {2} is the head extras. Callers must encode anything user-supplied that
    /// goes into {1} themselves, as MainIndex and ExistingNoteForm do.
    /// </summary>
    private const string Index = @"<!DOCTYPE html><html lang=""en""><head><meta charset=""UTF-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1.0""><title>{0}</title>{2}</head><body><h1>{0}</h1>{1}</body></html>";

    /// <summary>
    /// Posts to ./adduser, whose POST handler requires all three fields and requires password to
    /// equal password_confirm.
    /// </summary>
    private const string CreateAccount = @"<form action=""./adduser"" method=""post""><input type=""text"" name=""username"" placeholder=""Username""><br><input type=""password"" name=""password"" placeholder=""Password""><br><input type=""password"" name=""password_confirm"" placeholder=""Confirm Password""><br><input type=""submit"" value=""Create User""></form>";

    /// <summary>
    /// The POST handler passes the old password to User.ChangePassword for the user named in the
    /// Authorization header.
    /// </summary>
    private const string ChangePassword = @"<form action=""./changepassword"" method=""post""><input type=""password"" name=""old_password"" placeholder=""Old Password""><br><input type=""password"" name=""password"" placeholder=""New Password""><br><input type=""password"" name=""password_confirm"" placeholder=""Confirm New Password""><br><input type=""submit"" value=""Change Password""></form>";

    private const string Css = @"";

    /// <summary>
    /// Only the title is HTML-encoded here; page goes in unchanged, and the head gets a style
    /// element followed by extraHead.
    /// </summary>
    static string CreateIndex(string title, string page, string extraHead = "")
    {
        return string.Format(Index, HttpUtility.HtmlEncode(title), page, "<style>" + Css + "</style>" + extraHead);
    }

    /// <summary>
    /// The href is always attribute-encoded, and the content is HTML-encoded unless escapeContent
    /// is false, so A("/x", "&lt;- Back") renders its text as &amp;lt;- Back.
    /// </summary>
    static string A(string href, string content, bool escapeContent = true)
    {
        return $"<a href=\"{HttpUtility.HtmlAttributeEncode(href)}\">{(escapeContent ? HttpUtility.HtmlEncode(content) : content)}</a>";
    }

    static string NewNoteForm()
    {
        return "<form action=\"./\" method=\"post\"><input type=\"text\" name=\"title\" placeholder=\"Title\"><br><textarea name=\"body\" placeholder=\"Body\" cols=\"30\" rows=\"10\"></textarea><br><input type=\"submit\" value=\"Post\"></form>";
    }

    /// <summary>
    /// The note id in the action's query string makes the POST reach the existing-note branch of
    /// "/". Title and body are encoded for their attribute and element contexts.
    /// </summary>
    static string ExistingNoteForm(Note note)
    {
        return $"<form action=\"./?id={note.Id}\" method=\"post\"><input type=\"text\" name=\"title\" placeholder=\"Title\" value=\"{HttpUtility.HtmlAttributeEncode(note.Title)}\"><br><textarea name=\"body\" placeholder=\"Body\" cols=\"30\" rows=\"10\">{HttpUtility.HtmlEncode(note.Body)}</textarea><br><input type=\"submit\" value=\"Save Changes\"></form>";
    }

    /// <summary>
    /// Builds the home page: account links, an empty new-note form, then one list item per note
    /// linking to its edit page and to the delete confirmation at ./delete?id=...
    /// </summary>
    static string MainIndex(IEnumerable<Note> notes)
    {
        var sb = new StringBuilder();

		sb.Append($"{A("/adduser", "Add User", true)} {A("/changepassword", "Change Password", true)}<br>");

        sb.Append(NewNoteForm());
        sb.Append("<ul>");
        foreach (var note in notes)
        {
            sb.Append($"<li>{A($"./?id={note.Id}", note.Title)} {A($"./delete?id={note.Id}", "Delete", true)}</li>");
        }
        sb.Append("</ul>");
        return CreateIndex("SimpleNotes", sb.ToString());
    }

    /// <summary>
    /// Returns the user part of a Basic Authorization header, which is the text before the first
    /// colon of the decoded credentials, so "alice:pa:ss" gives "alice". With no Authorization
    /// header, or a scheme other than Basic, it returns an empty string. Convert.FromBase64String
    /// throws FormatException on text that is not valid Base64.
    /// </summary>
    public static string GetUserName(this ServerContext ctx)
    {
        string user = "";
        if (ctx.RequestHeaders.TryGetFirst("Authorization", out var auth))
        {
            var authParts = auth.Split(' ');
            if (authParts[0] == "Basic")
            {
                user = Encoding.UTF8.GetString(Convert.FromBase64String(authParts[1])).Split(new[] { ':' }, 2)[0];
            }
        }
        return user;
    }

    /// <summary>
    /// True only when the request carries Sec-Fetch-Site with the value cross-site; a request
    /// without the header counts as not cross-site.
    /// </summary>
    static bool IsCrossSiteRequest(ServerContext ctx)
    {
        return ctx.RequestHeaders.TryGetFirst("Sec-Fetch-Site", out var site) && site == "cross-site";
    }

    /// <summary>
    /// Turns a user name into text for a collection name. Letters, digits and underscore are kept,
    /// a literal $ is doubled, and every other byte becomes $ plus two uppercase hex digits. For
    /// "bo.b" the dot (0x2E) gives "bo$2Eb", and "a$b" gives "a$$b". Characters above 127 are
    /// tested first, so even non-ASCII letters are escaped.
    /// </summary>
    static string Clean(string text)
    {
        var noteworthychars = new Func<char, bool>(c => char.IsLetterOrDigit(c) || c == '$' || c == '_');
        var sb = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Non English text characters into byte form, a surrogate pair as the one character it makes
            if (c > 127)
            {
                // A character outside the Basic Multilingual Plane gives four escapes, one per
                // UTF-8 byte, and the i++ inside Substring steps past its low surrogate.
                foreach (var b in Encoding.UTF8.GetBytes(char.IsSurrogatePair(text, i) ? text.Substring(i++, 2) : $"{c}"))
                {
                    sb.Append($"${b.ToString("X2")}");
                }
            }
            else if (!noteworthychars(c))
            {
                // Here c is at most 127, so the cast keeps its value; a space becomes $20.
                var v = (byte)c;
                sb.Append($"${v.ToString("X2")}");
            }
            else if (c == '$')
            {
                sb.Append("$$");
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }


    /// <summary>
    /// The collection name is rebuilt from the request's Authorization header on every call, so
    /// each handler works on the notes of whoever sent that request.
    /// </summary>
    public static ILiteCollection<Note> GetNotes(this ILiteDatabase db, ServerContext ctx)
    {
        return db.GetCollection<Note>("notes_" + Clean(ctx.GetUserName()));
    }

    /// <summary>
    /// Opens the database, registers every route on one RouteServer, then wraps that server in
    /// Basic authentication and starts listening.
    /// </summary>
    public static void Main(string[] args)
    {
        // The database file lives in the data folder, so the folder is made first; CreateDirectory
        // does nothing when the folder already exists.
        Directory.CreateDirectory("data");
        using (var db = new LiteDatabase("data/mydb.db"))
        {
            RouteServer server = new RouteServer();
            // GET and POST on the same path are separate registrations, and the GET ones only
            // render the forms.
            server.Add("/adduser", async ctx =>
            {
                await ctx.SendTextAsync(CreateIndex("Add User", CreateAccount), "text/html");
            }, "GET");
            server.Add("/changepassword", async ctx =>
            {
                await ctx.SendTextAsync(CreateIndex("Change Password", ChangePassword), "text/html");
            }, "GET");

            server.Add("/changepassword", async ctx =>
            {
                // Form fields are looked up in QueryParams, so the body has to be parsed before
                // the lookups.
                ctx.ParseBody();
                // All three fields must be present and the two new passwords must be equal;
                // otherwise the Failed page is sent without touching the database.
                if (ctx.QueryParams.TryGetFirst("old_password", out var oldPassword) && ctx.QueryParams.TryGetFirst("password", out var password) && ctx.QueryParams.TryGetFirst("password_confirm", out var passwordConfirm) && password == passwordConfirm)
                {
                    var users = db.GetCollection<User>("users");
                    // The account changed is the one named in the Authorization header, not in any
                    // form field.
                    if (User.ChangePassword(users, ctx.GetUserName(), oldPassword, password))
                    {
                        await ctx.SendRedirectAsync("/");
                    }
                    else
                    {
                        await ctx.SendTextAsync(CreateIndex("Failed", A("/changepassword", "<- Back")), "text/html");
                    }
                }
                else
                {
                    await ctx.SendTextAsync(CreateIndex("Failed", A("/changepassword", "<- Back")), "text/html");
                }
            }, "POST");

            server.Add("/adduser", async ctx =>
            {
                ctx.ParseBody();
                // Besides the field checks, a request the browser marks as cross-site gets the
                // Failed page.
                if (!IsCrossSiteRequest(ctx) && ctx.QueryParams.TryGetFirst("username", out var username) && ctx.QueryParams.TryGetFirst("password", out var password) && ctx.QueryParams.TryGetFirst("password_confirm", out var passwordConfirm) && password == passwordConfirm)
                {
                    var users = db.GetCollection<User>("users");
                    // A false result from User.AddUser shows the Failed page with a link back to
                    // the form.
                    if (User.AddUser(users, username, password))
                    {
                        await ctx.SendRedirectAsync("/");
                    }
                    else
                    {
                        await ctx.SendTextAsync(CreateIndex("Failed", A("/adduser", "<- Back")), "text/html");
                    }
                }
                else
                {
                    await ctx.SendTextAsync(CreateIndex("Failed", A("/adduser", "<- Back")), "text/html");
                }
            }, "POST");



            // We will serve "/" with a main form.
            foreach (var method in new[] { "GET", "POST" })
            {
                // The same handler serves GET and POST. Only a POST parses its body and can create
                // or change a note; a GET just renders.
                server.Add("/", async ctx =>
                {
                    if (ctx.Method == "POST")
                    {
                        ctx.ParseBody();
                    }
                    // A parsable id selects the edit page for that note, while a missing or
                    // non-numeric id falls through to the home page.
                    if (ctx.QueryParams.TryGetFirst("id", out var id) && long.TryParse(id, out var idL))
                    {
                        // Existing note
                        var note = db.GetNotes(ctx).FindById(idL);
                        // An id that is not in this user's collection redirects home instead of
                        // showing an error.
                        if (note == null)
                        {
                            await ctx.SendRedirectAsync("/");
                        }
                        else
                        {
                            // The update happens before rendering, so the page answering Save
                            // Changes already shows the new title and body. Both fields must be
                            // present for anything to be saved.
                            if (ctx.Method == "POST" && !IsCrossSiteRequest(ctx) && ctx.QueryParams.TryGetFirst("title", out var title) && ctx.QueryParams.TryGetFirst("body", out var body))
                            {
                                note.Title = title;
                                note.Body = body;
                                db.GetNotes(ctx).Update(note);
                            }
                            await ctx.SendTextAsync(CreateIndex(note.Title, ExistingNoteForm(note)), "text/html");
                        }
                    }
                    else
                    {
                        // New note
                        if (ctx.Method == "POST" && !IsCrossSiteRequest(ctx) && ctx.QueryParams.TryGetFirst("title", out var title) && ctx.QueryParams.TryGetFirst("body", out var body))
                        {
                            var note = new Note();
                            note.Title = title;
                            note.Body = body;
                            db.GetNotes(ctx).Insert(note);
                        }
                        // The list is read after any insert, so a new note appears on the page
                        // that answers its own POST.
                        await ctx.SendTextAsync(MainIndex(db.GetNotes(ctx).FindAll()), "text/html");
                    }
                }, method);
            }

            // One handler covers GET, POST and DELETE on /api/note and branches on ctx.Method.
            // Every answer is a JSON object with a success field.
            foreach (var method in new[] { "GET", "POST", "DELETE" })
            {
                server.Add("/api/note", async ctx =>
                {
                    // Deal with API requests
                    try
                    {
                        if (ctx.Method == "DELETE")
                        {
                            // bool, int

                            if (ctx.QueryParams.TryGetFirst("id", out var id) && long.TryParse(id, out var idL))
                            {
                                // The boolean from Delete is passed through, so an id that is not
                                // in the collection gives success false.
                                var result = db.GetNotes(ctx).Delete(idL);
                                await ctx.SendJsonAsync(new
                                {
                                    success = result
                                });
                                return;
                            }
                            else
                            {
                                // When no usable id is given, DELETE clears the caller's whole
                                // notes collection and reports how many notes were deleted.
                                var count = db.GetNotes(ctx).DeleteAll();
                                await ctx.SendJsonAsync(new
                                {
                                    success = true,
                                    count = count
                                });
                                return;
                            }
                        }
                        else if (ctx.Method == "POST")
                        {
                            // bool , note

                            if (IsCrossSiteRequest(ctx))
                            {
                                await ctx.SendJsonAsync(new
                                {
                                    success = false
                                });
                                return;
                            }

                            // The JSON body is bound to a Note. An Id of 0 means a new note; a
                            // nonzero Id is updated if that note exists in the caller's collection
                            // and inserted otherwise.
                            var note = await ctx.ReadJsonAsync<Note>();
                            var existing = note.Id == 0 ? null : db.GetNotes(ctx).FindById(note.Id);
                            if (existing == null)
                            {
                                // The id returned by Insert is written back so the response
                                // carries it.
                                note.Id = db.GetNotes(ctx).Insert(note);
                            }
                            else
                            {
                                db.GetNotes(ctx).Update(note);
                            }
                            await ctx.SendJsonAsync(new
                            {
                                success = true,
                                note = note
                            });
                            return;
                        }
                        else if (ctx.Method == "GET")
                        {
                            // bool, note

                            var justKeys = false;
                            // Only the exact string true turns key-only mode on.
                            if (ctx.QueryParams.TryGetFirst("justkeys", out var justKeysStr) && justKeysStr == "true")
                            {
                                justKeys = true;
                            }

                            // An id takes precedence over justkeys: the answer is that single
                            // note, or success false when the id is not found.
                            if (ctx.QueryParams.TryGetFirst("id", out var id) && long.TryParse(id, out var idL))
                            {
                                var result = db.GetNotes(ctx).FindById(idL);
                                if (result == null)
                                {
                                    await ctx.SendJsonAsync(new
                                    {
                                        success = false
                                    });
                                    return;
                                }
                                await ctx.SendJsonAsync(new
                                {
                                    success = true,
                                    note = result
                                });
                                return;
                            }
                            else if (!justKeys)
                            {
                                var notes = new List<Note>();
                                foreach (var note in db.GetNotes(ctx).FindAll())
                                {
                                    notes.Add(note);
                                }
                                await ctx.SendJsonAsync(new
                                {
                                    success = true,
                                    notes = notes
                                });
                                return;
                            }
                            else
                            {
                                var keys = new List<long>();
                                foreach (var note in db.GetNotes(ctx).FindAll())
                                {
                                    keys.Add(note.Id);
                                }
                                await ctx.SendJsonAsync(new
                                {
                                    success = true,
                                    keys = keys
                                });
                                return;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Something has gone wrong. The details stay in the server's output.
                        Console.WriteLine(e);
                        // An exception in any branch above, for example a failing database call,
                        // is printed to the console and answered with success false and the
                        // exception's message.
                        await ctx.SendJsonAsync(new
                        {
                            success = false,
                            error = e.Message
                        });
                    }
                }, method);
            }

            // Notes are deleted only by a GET carrying confirm=true that is not marked cross-site;
            // otherwise the page asks first. With id=5 the Yes link is /delete?id=5&confirm=true,
            // and without an id the Yes link deletes all of the user's notes.
            server.Add("/delete", async ctx =>
            {
                // Confirm deletion.
                if (ctx.QueryParams.TryGetFirst("id", out var id) && long.TryParse(id, out var idL))
                {
                    if (ctx.QueryParams.TryGetFirst("confirm", out var confirm) && confirm == "true" && !IsCrossSiteRequest(ctx))
                    {
                        db.GetNotes(ctx).Delete(idL);
                        await ctx.SendRedirectAsync("/");
                    }
                    else
                    {
                        await ctx.SendTextAsync(CreateIndex("Delete note?", A($"/delete?id={idL}&confirm=true", "Yes") + " " + A($"/", "No")), "text/html");
                    }
                }
                else
                {
                    if (ctx.QueryParams.TryGetFirst("confirm", out var confirm) && confirm == "true" && !IsCrossSiteRequest(ctx))
                    {
                        db.GetNotes(ctx).DeleteAll();
                        await ctx.SendRedirectAsync("/");
                    }
                    else
                    {
                        await ctx.SendTextAsync(CreateIndex("Delete note?", A($"/delete?confirm=true", "Yes") + " " + A($"/", "No")), "text/html");
                    }
                }
            }, "GET");

            // Credentials are checked against the same users collection that /adduser and
            // /changepassword write to.
            var userCollection = db.GetCollection<User>("users");

            // The route server is reached only through this wrapper, which gets User.ValidUser as
            // its check and NotesRealm as the realm name.
            var authServer = new BasicAuthServer((user, pass) =>
            {
                return User.ValidUser(userCollection, user, pass);
            }, server, "NotesRealm");

            // StartServer is called inside the using block, so the database stays open for as long
            // as this call has not returned.
            authServer.StartServer(19428);
        }
    }
}
