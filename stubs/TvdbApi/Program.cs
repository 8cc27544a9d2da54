// Stand-in for TheTVDB's v4 API: serves the calls that the plugin makes from the data file beside it,
// on the loopback address. Usage: TvdbApi PORT [DATA_FILE]
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

// Serves TheTVDB's routes from series, movies and people read once from the JSON data file,
// defaulting to port 5080 and a data file beside the executable. Every route clones a record
// before shaping it, leaving the loaded data unchanged. Issued tokens live only in this process's
// memory, so they are lost on restart.
var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "tvdb-data.json");
var app = TvdbApiServer.Create("http://127.0.0.1:" + port, dataFile);
app.Run();

public static class TvdbApiServer
{
    public static WebApplication Create(string url, string dataFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        var imageFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile))!, "images");
        var pageSize = (int)data["pageSize"]!;
        var series = data["series"]!.AsArray().Select(i => i!.AsObject()).ToList();
        var movies = data["movies"]!.AsArray().Select(i => i!.AsObject()).ToList();
        var people = data["people"]!.AsArray().Select(i => i!.AsObject()).ToList();
        var tokens = new ConcurrentDictionary<string, bool>();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add(url);

        // Every call but the login and the images needs the token that the login issued.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            var auth = context.Request.Headers.Authorization.ToString();
            if (path == "/login" || path.StartsWith("/images/") ||
                (auth.StartsWith("Bearer ") && tokens.ContainsKey(auth.Substring(7))))
            {
                await next();
                return;
            }

            context.Response.StatusCode = 401;
            await context.Response.WriteAsJsonAsync(new { status = "failure", message = "Unauthorized" });
        });

        // Any non-empty apikey is accepted and answered with a random token that never expires,
        // while TheTVDB checks the key and its tokens expire.
        app.MapPost("/login", async (HttpContext context) =>
        {
            var body = await JsonNode.ParseAsync(context.Request.Body);
            var key = (string?)body?["apikey"];
            if (string.IsNullOrEmpty(key))
            {
                return Results.Json(new { status = "failure", message = "InvalidAPIKey" }, statusCode: 401);
            }

            var token = Guid.NewGuid().ToString("N");
            tokens[token] = true;
            return Results.Json(new { status = "success", data = new { token } });
        });

        app.MapGet("/search", (HttpContext context, string type, string? q, int? year, string? remote_id) =>
        {
            var records = type == "series" ? series : type == "movie" ? movies : new List<JsonObject>();
            var found = records.Where(i =>
                remote_id != null ? RemoteIds(i).Contains(remote_id, StringComparer.OrdinalIgnoreCase) : Names(i).Any(n => n.Contains(q ?? "", StringComparison.OrdinalIgnoreCase)))
                .Where(i => year == null || FirstDate(i)?.StartsWith(year.Value.ToString()) == true)
                .Select(i => (JsonNode)SearchResult(i, type));
            return Success(context, new JsonArray(found.ToArray()));
        });

        app.MapGet("/series/{id:int}/extended", (HttpContext context, int id, string? meta) =>
        {
            var record = Find(series, id);
            if (record == null)
            {
                return NotFound();
            }

            var result = Translated(record, meta);
            result.Remove("episodes");
            return Success(context, result);
        });

        app.MapGet("/series/{id:int}/episodes/{seasonType}/{language?}", (HttpContext context, int id, string seasonType, string? language, int? page) =>
        {
            var record = Find(series, id);
            if (record == null)
            {
                return NotFound();
            }

            if (seasonType != "official" && seasonType != "dvd" && seasonType != "absolute")
            {
                return Results.Json(new { status = "failure", message = "InvalidSeasonType" }, statusCode: 400);
            }

            var episodes = record["episodes"]!.AsArray().Select(i => Listed(i!.AsObject(), record, seasonType, language)).OfType<JsonObject>()
                .OrderBy(i => (int)i["seasonNumber"]!).ThenBy(i => (int)i["number"]!).ToList();
            var pageNumber = page ?? 0;
            var onPage = episodes.Skip(pageNumber * pageSize).Take(pageSize).Select(i => (JsonNode)i).ToArray();
            var links = new JsonObject
            {
                ["prev"] = pageNumber > 0 ? pageNumber - 1 : null,
                ["self"] = pageNumber,
                ["next"] = (pageNumber + 1) * pageSize < episodes.Count ? pageNumber + 1 : null,
                ["total_items"] = episodes.Count,
                ["page_size"] = pageSize
            };
            return Success(context, new JsonObject { ["series"] = new JsonObject { ["id"] = id, ["name"] = (string?)record["name"] }, ["episodes"] = new JsonArray(onPage) }, links);
        });

        app.MapGet("/episodes/{id:int}/extended", (HttpContext context, int id, string? meta) =>
        {
            var record = series.SelectMany(s => s["episodes"]!.AsArray().Select(e => (s, e: e!.AsObject()))).FirstOrDefault(i => (int)i.e["id"]! == id);
            if (record.e == null)
            {
                return NotFound();
            }

            var result = Translated(record.e, meta);
            result.Remove("dvd");
            result["seriesId"] = (int)record.s["id"]!;
            return Success(context, result);
        });

        app.MapGet("/seasons/{id:int}/extended", (HttpContext context, int id, string? meta) =>
        {
            var record = Find(series.SelectMany(s => s["seasons"]?.AsArray().Select(i => i!.AsObject()) ?? []), id);
            return record == null ? NotFound() : Success(context, Translated(record, meta));
        });

        app.MapGet("/movies/{id:int}/extended", (HttpContext context, int id, string? meta) =>
        {
            var record = Find(movies, id);
            return record == null ? NotFound() : Success(context, Translated(record, meta));
        });

        app.MapGet("/people/{id:int}/extended", (HttpContext context, int id, string? meta) =>
        {
            var record = Find(people, id);
            return record == null ? NotFound() : Success(context, Translated(record, meta));
        });

        app.MapGet("/images/{name}", (string name) =>
        {
            var path = Path.Combine(imageFolder, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });

        return app;
    }

    private static JsonObject? Find(IEnumerable<JsonObject> records, int id)
    {
        return records.FirstOrDefault(i => (int)i["id"]! == id);
    }

    private static IResult NotFound()
    {
        return Results.Json(new { status = "failure", message = "NotFoundException" }, statusCode: 404);
    }

    // Image paths in the data file become URLs on this server.
    private static IResult Success(HttpContext context, JsonNode data, JsonObject? links = null)
    {
        var origin = context.Request.Scheme + "://" + context.Request.Host;
        var answer = new JsonObject { ["status"] = "success", ["data"] = WithImageUrls(data.DeepClone(), origin) };
        if (links != null)
        {
            answer["links"] = links;
        }

        return Results.Content(answer.ToJsonString(), "application/json");
    }

    private static JsonNode WithImageUrls(JsonNode node, string origin)
    {
        foreach (var child in node is JsonObject o ? o.Select(i => i.Value).ToList() : node is JsonArray a ? a.ToList() : [])
        {
            if (child is JsonValue value && value.TryGetValue(out string? text) && text.StartsWith("/images/"))
            {
                child.ReplaceWith(origin + text);
            }
            else if (child != null)
            {
                WithImageUrls(child, origin);
            }
        }

        return node;
    }

    private static JsonObject Translated(JsonObject record, string? meta)
    {
        var result = record.DeepClone().AsObject();
        if (meta != "translations")
        {
            result.Remove("translations");
        }

        return result;
    }

    private static IEnumerable<JsonObject> Translations(JsonObject record, string kind)
    {
        return record["translations"]?[kind]?.AsArray().Select(i => i!.AsObject()) ?? [];
    }

    private static IEnumerable<string> Names(JsonObject record)
    {
        return new[] { (string?)record["name"] }
            .Concat(Translations(record, "nameTranslations").Select(i => (string?)i["name"]))
            .Concat(record["aliases"]?.AsArray().Select(i => (string?)i!["name"]) ?? [])
            .OfType<string>();
    }

    private static IEnumerable<string> RemoteIds(JsonObject record)
    {
        return record["remoteIds"]?.AsArray().Select(i => (string?)i!["id"]).OfType<string>() ?? [];
    }

    private static string? FirstDate(JsonObject record)
    {
        return (string?)record["firstAired"] ?? (string?)record["first_release"]?["date"];
    }

    private static JsonObject SearchResult(JsonObject record, string type)
    {
        var id = (int)record["id"]!;
        var overview = Translations(record, "overviewTranslations").FirstOrDefault(i => (string?)i["language"] == (string?)record["originalLanguage"]);
        var date = FirstDate(record);
        return new JsonObject
        {
            ["objectID"] = type + "-" + id,
            ["id"] = type + "-" + id,
            ["tvdb_id"] = id.ToString(),
            ["type"] = type,
            ["name"] = (string?)record["name"],
            ["slug"] = (string?)record["slug"],
            ["image_url"] = (string?)record["image"],
            ["first_air_time"] = date,
            ["year"] = date?.Substring(0, 4),
            ["overview"] = (string?)overview?["overview"],
            ["primary_language"] = (string?)record["originalLanguage"],
            ["country"] = (string?)record["originalCountry"],
            ["status"] = (string?)record["status"]?["name"],
            ["aliases"] = new JsonArray((record["aliases"]?.AsArray().Select(i => (JsonNode?)JsonValue.Create((string?)i!["name"])) ?? []).ToArray()),
            ["remote_ids"] = record["remoteIds"]?.DeepClone() ?? new JsonArray(),
            ["translations"] = ByLanguage(Translations(record, "nameTranslations").Where(i => (bool?)i["isAlias"] != true), "name"),
            ["overviews"] = ByLanguage(Translations(record, "overviewTranslations"), "overview")
        };
    }

    private static JsonObject ByLanguage(IEnumerable<JsonObject> translations, string field)
    {
        var result = new JsonObject();
        foreach (var translation in translations)
        {
            result[(string)translation["language"]!] = (string?)translation[field];
        }

        return result;
    }

    // An episode as a series' episode list gives it: numbered in the season type asked for, and with its name and
    // overview in the language asked for, none where it has no translation; null where that order has no place for it.
    private static JsonObject? Listed(JsonObject episode, JsonObject series, string seasonType, string? language)
    {
        JsonNode? season = episode["seasonNumber"], number = episode["number"];
        if (seasonType == "dvd")
        {
            season = episode["dvd"]?[0];
            number = episode["dvd"]?[1];
        }
        else if (seasonType == "absolute")
        {
            season = episode["absoluteNumber"] == null ? null : 1;
            number = episode["absoluteNumber"];
        }

        if (season == null || number == null)
        {
            return null;
        }

        var result = new JsonObject
        {
            ["id"] = (int)episode["id"]!,
            ["seriesId"] = (int)series["id"]!,
            ["name"] = (string?)episode["name"],
            ["overview"] = (string?)episode["overview"],
            ["aired"] = (string?)episode["aired"],
            ["runtime"] = (int?)episode["runtime"],
            ["image"] = (string?)episode["image"],
            ["seasonNumber"] = (int)season,
            ["number"] = (int)number,
            ["absoluteNumber"] = (int?)episode["absoluteNumber"]
        };

        if (language != null)
        {
            result["name"] = (string?)Translations(episode, "nameTranslations").FirstOrDefault(i => (string?)i["language"] == language)?["name"];
            result["overview"] = (string?)Translations(episode, "overviewTranslations").FirstOrDefault(i => (string?)i["language"] == language)?["overview"];
        }

        return result;
    }
}
