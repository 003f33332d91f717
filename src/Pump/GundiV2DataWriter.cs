using System.Net;
using System.Net.Http.Json;

namespace service;

/// <summary>Posts radio locations as observations to a Gundi destination's v2 API.</summary>
public class GundiV2DataWriter
{
    readonly HttpClient _http;
    readonly string _url;
    readonly string _apiKey;

    public GundiV2DataWriter(string destination, string apiKey, int timeoutSeconds = 30)
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        _url = destination.TrimEnd('/') + "/v2/observations/";
        _apiKey = apiKey;
    }

    /// <summary>Posts an empty batch: the destination accepts or rejects the key without new data.</summary>
    public async Task<TestResult> TestConnection()
    {
        using var response = await Send(Array.Empty<object>(), CancellationToken.None);
        if (response.IsSuccessStatusCode) return new TestResult(true, "API key accepted.");
        var answer = $"{(int)response.StatusCode} {response.ReasonPhrase}";
        return response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? new TestResult(false, $"API key rejected ({answer}).")
            : new TestResult(false, $"Unexpected answer from the destination: {answer}.");
    }

    /// <summary>Posts the rows as one list of observations; a non-success answer throws.</summary>
    public async Task PostAsync(IEnumerable<RadioLocation> rows, List<GroupAlias> aliases, CancellationToken ct)
    {
        var observations = rows.Select(r => new
        {
            source = r.RadioId,
            source_name = r.RadioName ?? r.RadioId,
            type = "tracking-device",
            recorded_at = r.RecordedAt,
            location = new { lat = r.Latitude, lon = r.Longitude },
            additional = new
            {
                group_guid = r.GroupGuid,
                group_alias = aliases.FirstOrDefault(a => a.guid == r.GroupGuid)?.alias,
            },
        }).ToList();
        using var response = await Send(observations, ct);
        response.EnsureSuccessStatusCode();
    }

    Task<HttpResponseMessage> Send(object body, CancellationToken ct)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _url) { Content = JsonContent.Create(body) };
        request.Headers.Add("apikey", _apiKey);
        return _http.SendAsync(request, ct);
    }
}
