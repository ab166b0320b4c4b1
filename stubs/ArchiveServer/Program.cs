// Stand-in for the archive platform's web service, which can't be had here. It answers the calls that
// ClientService's Archive_Media_Service makes (see ../shared/archive-api.md) from a JSON data file:
//   dotnet run --project stubs/ArchiveServer -- --urls http://localhost:5080 [--data FILE]
// Marks set on interactions are kept in memory only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

string dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "sample.json");
ArchiveData data = JsonSerializer.Deserialize<ArchiveData>(File.ReadAllText(dataPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
HashSet<string> tokens = new HashSet<string>();

bool IsAuthorized(string authToken)
{
    lock (tokens)
        return authToken != null && tokens.Contains(authToken);
}

StoredInteraction Find(short mediaType, long recordId) =>
    data.Interactions.FirstOrDefault(x => x.MediaType == mediaType && x.recordId == recordId);

DateTime ParseUtc(string value) =>
    DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

app.MapGet("dev/productinfo", () => Results.Json(new Dictionary<string, string> { { "Version", data.Version } }));

app.MapGet("dev/status/isbusy", () => Results.Json(data.IsBusy));

app.MapPost("dev/AuthToken/ClientServiceAuthToken", ([FromBody] string apiKey) =>
{
    if (!data.ApiKeys.Contains(apiKey))
        return Results.Unauthorized();

    string authToken = Guid.NewGuid().ToString("N");
    lock (tokens)
        tokens.Add(authToken);
    return Results.Json(new Dictionary<string, string> { { "authToken", authToken } });
});

app.MapGet("dev/interactions", (string authtoken, short mediatype, string startdatetimestamp, string enddatetimestamp, int maxresults, bool includearchived, bool includedeleted, string extensionIds) =>
{
    if (!IsAuthorized(authtoken))
        return Results.Unauthorized();

    DateTime start = ParseUtc(startdatetimestamp);
    DateTime end = ParseUtc(enddatetimestamp);
    List<string> extensions = extensionIds?.Split(',').ToList();
    lock (data)
    {
        List<Interaction> interactions = data.Interactions
            .Where(x => x.MediaType == mediatype && x.interactionDate >= start && x.interactionDate < end)
            .Where(x => (includearchived || !x.Archived) && (includedeleted || !x.Deleted))
            .Where(x => extensions == null || extensions.Contains(x.extensionId))
            .OrderBy(x => x.interactionDate)
            .Take(maxresults)
            .Select(x => x.ToInteraction(null))
            .ToList();
        return Results.Json(interactions);
    }
});

app.MapGet("dev/interaction/getmedialinks", (HttpRequest request, string authtoken, short mediatype, long recordId) =>
{
    if (!IsAuthorized(authtoken))
        return Results.Unauthorized();

    StoredInteraction interaction = Find(mediatype, recordId);
    if (interaction == null)
        return Results.NotFound();

    string baseUrl = $"{request.Scheme}://{request.Host}/dev/media/{mediatype}/{recordId}/";
    return Results.Json(interaction.ToInteraction(interaction.Files
        .Select((file, index) => baseUrl + index + "?authtoken=" + Uri.EscapeDataString(authtoken))
        .ToList()));
});

app.MapGet("dev/media/{mediatype}/{recordId}/{index}", (string authtoken, short mediatype, long recordId, int index) =>
{
    if (!IsAuthorized(authtoken))
        return Results.Unauthorized();

    StoredInteraction interaction = Find(mediatype, recordId);
    if (interaction == null || index < 0 || index >= interaction.Files.Count)
        return Results.NotFound();

    MediaFile file = interaction.Files[index];
    return Results.File(Encoding.UTF8.GetBytes(file.Content ?? string.Empty), "application/octet-stream", file.Name);
});

app.MapGet("dev/interaction/markasarchived", (string authtoken, short mediatype, long recordId, string archiveLabel) =>
{
    if (!IsAuthorized(authtoken))
        return Results.Unauthorized();

    StoredInteraction interaction = Find(mediatype, recordId);
    if (interaction == null)
        return Results.NotFound();

    lock (data)
    {
        interaction.Archived = true;
        interaction.ArchiveLabel = archiveLabel;
    }
    return Results.Json(true);
});

app.MapGet("dev/interaction/markasdeleted", (string authtoken, short mediatype, long recordId) =>
{
    if (!IsAuthorized(authtoken))
        return Results.Unauthorized();

    StoredInteraction interaction = Find(mediatype, recordId);
    if (interaction == null)
        return Results.NotFound();

    lock (data)
        interaction.Deleted = true;
    return Results.Json(true);
});

app.Run();

class ArchiveData
{
    public string Version { get; set; }
    public bool IsBusy { get; set; }
    public List<string> ApiKeys { get; set; }
    public List<StoredInteraction> Interactions { get; set; }
}

// An interaction as the service reads it
class Interaction
{
    public long recordId { get; set; }
    public DateTime interactionDate { get; set; }
    public string MetaDataFilename { get; set; }
    public string recordingNumber { get; set; }
    public string extensionId { get; set; }
    public string fromNumber { get; set; }
    public string toNumber { get; set; }
    public string direction { get; set; }
    public int duration { get; set; }
    public string redirectedFrom { get; set; }
    public string redirectedTo { get; set; }
    public string messageText { get; set; }
    public List<string> mediaLinks { get; set; }
}

// An interaction as the data file holds it
class StoredInteraction : Interaction
{
    public short MediaType { get; set; }
    public bool Archived { get; set; }
    public string ArchiveLabel { get; set; }
    public bool Deleted { get; set; }
    public List<MediaFile> Files { get; set; } = new List<MediaFile>();

    public Interaction ToInteraction(List<string> mediaLinks) => new Interaction
    {
        recordId = recordId,
        interactionDate = interactionDate,
        MetaDataFilename = MetaDataFilename,
        recordingNumber = recordingNumber,
        extensionId = extensionId,
        fromNumber = fromNumber,
        toNumber = toNumber,
        direction = direction,
        duration = duration,
        redirectedFrom = redirectedFrom,
        redirectedTo = redirectedTo,
        messageText = messageText,
        mediaLinks = mediaLinks
    };
}

class MediaFile
{
    public string Name { get; set; }
    public string Content { get; set; }
}
