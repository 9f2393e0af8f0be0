using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The MariaDB behind the SQL Server stand-in: rows the tests insert and read.</summary>
static class Db
{
    const string ConnectionString = "Server=127.0.0.1;Port=3307;User ID=root;Database=lims";

    static T Run<T>(string sql, object[] values, Func<MySqlCommand, T> read)
    {
        using var connection = new MySqlConnection(ConnectionString);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
        return read(command);
    }

    public static object Scalar(string sql, params object[] values) => Run(sql, values, command => command.ExecuteScalar());

    /// <summary>Runs an insert and gives the new row's ID.</summary>
    public static int Insert(string sql, params object[] values) =>
        Run(sql, values, command => { command.ExecuteNonQuery(); return (int)command.LastInsertedId; });

    public static List<string> Column(string sql, params object[] values) => Run(sql, values, command =>
    {
        using var reader = command.ExecuteReader();
        var list = new List<string>();
        while (reader.Read()) list.Add(Convert.ToString(reader[0]));
        return list;
    });
}

/// <summary>A browser session: GET a page, post its form back as the browser does.</summary>
class Browser
{
    public const string Root = "http://127.0.0.1:8080/";
    readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });
    public string Url, Html, Location;
    public int Status;

    public Browser Get(string url)
    {
        Url = url;
        return Read(client.GetAsync(Root + url).Result);
    }

    /// <summary>Posts the form with its fields, the changes and __EVENTTARGET (or the clicked button).</summary>
    public Browser Post(string eventTarget, params (string name, string value)[] changes)
    {
        var fields = Fields();
        foreach (var (name, value) in changes)
        {
            if (value == null) fields.Remove(name); else fields[name] = value;
        }
        fields["__EVENTTARGET"] = eventTarget;
        return Read(client.PostAsync(Root + Url, new FormUrlEncodedContent(fields)).Result);
    }

    Browser Read(HttpResponseMessage response)
    {
        Status = (int)response.StatusCode;
        Location = response.Headers.Location?.ToString();
        Html = response.Content.ReadAsStringAsync().Result;
        Assert.True(Status < 500, Html);
        return this;
    }

    static string Attr(string tag, string name)
    {
        var m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
    }

    /// <summary>What the browser would send: enabled inputs (checked boxes only), selects, textareas.</summary>
    public Dictionary<string, string> Fields()
    {
        var fields = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(Html, "<input[^>]*>"))
        {
            string tag = m.Value, name = Attr(tag, "name"), type = Attr(tag, "type");
            if (name == null || Attr(tag, "disabled") != null || type == "submit") continue;
            if ((type == "checkbox" || type == "radio") && Attr(tag, "checked") == null) continue;
            fields[name] = Attr(tag, "value") ?? (type == "checkbox" ? "on" : "");
        }
        foreach (Match m in Regex.Matches(Html, "(<select[^>]*>)(.*?)</select>", RegexOptions.Singleline))
        {
            if (Attr(m.Groups[1].Value, "disabled") != null) continue;
            var options = Regex.Matches(m.Groups[2].Value, "<option[^>]*>").Select(o => o.Value).ToList();
            var chosen = options.FirstOrDefault(o => Attr(o, "selected") != null) ?? options.FirstOrDefault();
            if (chosen != null) fields[Attr(m.Groups[1].Value, "name")] = Attr(chosen, "value");
        }
        foreach (Match m in Regex.Matches(Html, "(<textarea[^>]*>)(.*?)</textarea>", RegexOptions.Singleline))
        {
            if (Attr(m.Groups[1].Value, "disabled") != null) continue;
            fields[Attr(m.Groups[1].Value, "name")] = WebUtility.HtmlDecode(m.Groups[2].Value.TrimStart('\r', '\n'));
        }
        return fields;
    }

    /// <summary>The tag of the element with this id, or null when it is not on the page.</summary>
    public string Tag(string id)
    {
        var m = Regex.Match(Html, "<[^>]*\\sid=\"" + Regex.Escape(id) + "\"[^>]*>");
        return m.Success ? m.Value : null;
    }

    public string Value(string id) => Fields().TryGetValue(id, out var v) ? v : null;

    /// <summary>Disabled, or marked so where Mono renders a disabled select with its class only.</summary>
    public bool Disabled(string id) => Attr(Tag(id), "disabled") != null || Attr(Tag(id), "class") == "aspNetDisabled";

    public string[] Options(string id) =>
        Regex.Matches(Regex.Match(Html, "<select[^>]*id=\"" + id + "\".*?</select>", RegexOptions.Singleline).Value, "<option[^>]*value=\"([^\"]*)\"")
            .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToArray();

    /// <summary>The parameter names shown in a category tree, each with its checkbox state.</summary>
    public Dictionary<string, bool> Tree(string treeId)
    {
        var tree = Regex.Match(Html, "<div id=\"" + treeId + "\".*?<a id=\"" + treeId + "_SkipLink\">", RegexOptions.Singleline);
        var nodes = new Dictionary<string, bool>();
        foreach (Match m in Regex.Matches(tree.Value, "(<input name=\"[^\"]*\" type=\"checkbox\"[^>]*>)<a[^>]*>([^<]*)</a>"))
        {
            nodes[WebUtility.HtmlDecode(m.Groups[2].Value)] = Attr(m.Groups[1].Value, "checked") != null;
        }
        return nodes;
    }

    /// <summary>The checkbox field name of a node in a tree, by its text.</summary>
    public string CheckBox(string treeId, string text)
    {
        var m = Regex.Match(Html, "<input name=\"(" + treeId + "_cs[^\"]*)\" type=\"checkbox\"[^>]*><a[^>]*>" + Regex.Escape(text) + "</a>");
        Assert.True(m.Success, text + " not in " + treeId);
        return m.Groups[1].Value;
    }
}
