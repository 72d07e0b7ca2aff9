// Stand-in for ComponentsDB, the service that healthy hives are uploaded to and that the scan asks
// for suggestions; it can't be had here. It keeps each submission in memory and searches them:
// POST /api/Submissions takes the JSON that Uploader sends, POST /api/Search a SearchDto.
// Start: dotnet run --project stubs/ComponentsDb -- --urls http://127.0.0.1:5080
using System.IO.Compression;
using System.Text.Json;
using Core.Models;
using Core.Models.Database;
using static Core.Models.Database.RegistryKeyResponseDto;

var app = WebApplication.CreateBuilder(args).Build();
var submissions = new List<Submission>();

app.MapPost("/api/Submissions", async (HttpRequest request) =>
{
    Submission submission;
    try
    {
        var body = request.Headers.ContentEncoding.Contains("gzip")
            ? new GZipStream(request.Body, CompressionMode.Decompress)
            : request.Body;
        submission = await JsonSerializer.DeserializeAsync<Submission>(body, JsonSerializerOptions.Web);
    }
    catch (Exception e) when (e is JsonException or InvalidDataException)
    {
        return Results.BadRequest($"Cannot read the submission: {e.Message}");
    }

    if (string.IsNullOrWhiteSpace(submission?.ServiceStackVersion))
    {
        return Results.BadRequest("The submission has no ServiceStackVersion");
    }

    lock (submissions)
    {
        submissions.Add(submission with { SubmissionDate = DateTime.UtcNow });
    }

    return Results.Ok();
});

app.MapPost("/api/Search", (SearchDto search) =>
{
    if (search.query == null || search.query.Length < 3)
    {
        return Results.BadRequest("The query needs at least 3 characters");
    }

    if (search.limit is < 1 or > 250)
    {
        return Results.BadRequest("The limit must be from 1 to 250");
    }

    bool Matches(string text) => text != null && (search.exactMatch
        ? string.Equals(text, search.query, StringComparison.OrdinalIgnoreCase)
        : text.Contains(search.query, StringComparison.OrdinalIgnoreCase));

    var found = new List<RegistryKeyResponseDto>();
    lock (submissions)
    {
        foreach (var submission in submissions)
        {
            foreach (var (keyType, parentName, keys) in submission.Areas())
            {
                if (search.keyType != SearchDto.SearchKeyType.All && search.keyType != keyType)
                {
                    continue;
                }

                foreach (var (key, parent) in Flatten(keys, parentName))
                {
                    Match? match = search.searchKeyName && Matches(key.KeyName) ? Match.KeyName
                        : search.searchValueName && key.Values.Any(x => Matches(x.ValueName)) ? Match.ValueName
                        : search.searchValueData && key.Values.Any(x => Matches(x.ValueData) || Matches(x.ValueDataUtf8)) ? Match.ValueData
                        : null;
                    if (match == null)
                    {
                        continue;
                    }

                    var result = found.FirstOrDefault(x => x.KeyName == key.KeyName && x.ParentKeyName == parent);
                    if (result == null)
                    {
                        if (found.Count == (search.limit ?? int.MaxValue))
                        {
                            continue;
                        }

                        result = new RegistryKeyResponseDto
                        {
                            KeyName = key.KeyName, ParentKeyName = parent, KeyType = keyType.ToString(),
                            MatchType = match.Value, Variants = new List<KeyVariant>()
                        };
                        found.Add(result);
                    }

                    // One variant for each distinct set of values seen for the key.
                    var values = key.Values.Select(x => new RegistryValueResponseDto
                    {
                        ValueName = x.ValueName, ValueType = x.ValueType, ValueData = x.ValueData, ValueDataUtf8 = x.ValueDataUtf8
                    }).ToList();
                    var variants = (List<KeyVariant>)result.Variants;
                    var variant = variants.FirstOrDefault(x => x.Values.Select(Describe).SequenceEqual(values.Select(Describe)));
                    if (variant != null)
                    {
                        variant.Occurrences++;
                        continue;
                    }

                    variants.Add(new KeyVariant
                    {
                        Values = values, Occurrences = 1, Submission = new SubmissionResponseDto
                        {
                            SubmissionDate = submission.SubmissionDate,
                            ServiceStackVersion = submission.ServiceStackVersion,
                            WindowsVersion = submission.WindowsVersion
                        }
                    });
                }
            }
        }
    }

    return Results.Ok(found);
});

app.Run();

static (string, string, string) Describe(RegistryValueResponseDto value) => (value.ValueName, value.ValueType, value.ValueData);

static IEnumerable<(SerialisableKey Key, string Parent)> Flatten(IEnumerable<SerialisableKey> keys, string parent)
{
    return (keys ?? Enumerable.Empty<SerialisableKey>())
        .SelectMany(key => Flatten(key.SubKeys, key.KeyName).Prepend((key, parent)));
}

/// <summary>
/// One uploaded hive, as SerializableComponents writes it.
/// </summary>
internal record Submission(DateTime SubmissionDate, string ServiceStackVersion, string WindowsVersion,
    List<SerialisableKey> Catalogs, List<SerialisableKey> Deployments, List<SerialisableKey> Components,
    List<SerialisableKey> VersionedIndex)
{
    public IEnumerable<(SearchDto.SearchKeyType, string, List<SerialisableKey>)> Areas()
    {
        yield return (SearchDto.SearchKeyType.Catalogs, @"CanonicalData\Catalogs", Catalogs);
        yield return (SearchDto.SearchKeyType.Deployments, @"CanonicalData\Deployments", Deployments);
        yield return (SearchDto.SearchKeyType.Components, @"DerivedData\Components", Components);
        yield return (SearchDto.SearchKeyType.VersionedIndex, @"DerivedData\VersionedIndex", VersionedIndex);
    }
}
