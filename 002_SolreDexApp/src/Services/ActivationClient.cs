using System.Net.Http.Json;
using System.Text.Json;

namespace SolreDex.App.Services;

/// <summary>
/// Posts a key and a device id to the activation endpoint and maps the reply
/// to one <see cref="Outcome"/>. Failures to reach or read the server become
/// <see cref="Outcome.Offline"/>; unexpected replies become
/// <see cref="Outcome.Unavailable"/>.
/// </summary>
public sealed class ActivationClient
{
    /// <summary>
    /// One client is shared by every call. A reply slower than 20 seconds throws, and the catch
    /// turns that into Offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly Uri _endpoint;

    public ActivationClient(Uri endpoint) => _endpoint = endpoint;

    public async Task<Outcome> ActivateAsync(string key, string device, CancellationToken cancellation = default)
    {
        HttpResponseMessage response;
        string body;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = JsonContent.Create(new { key, device }),
            };
            request.Headers.TryAddWithoutValidation("user-agent", "SolreDex/" + Branding.Version + " Windows");

            // Caller cancellation also lands in the catch below, so it returns Offline instead of
            // throwing.
            response = await Http.SendAsync(request, cancellation);
            // The body is read for every status code, because an expired status can come with any
            // code.
            body = await response.Content.ReadAsStringAsync(cancellation);
        }
        catch (Exception ex)
        {
            // The request could not be sent or its reply could not be read.
            return new Outcome.Offline(ex is HttpRequestException { InnerException: { } inner } ? inner.Message : ex.Message);
        }

        string? status = null;
        string? token = null;

        try
        {
            using var document = JsonDocument.Parse(body);
            // A root that is not an object, or fields that are not strings, leave status and token
            // null.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (document.RootElement.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String)
                {
                    status = s.GetString();
                }

                if (document.RootElement.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String)
                {
                    token = t.GetString();
                }
            }
        }
        catch (JsonException)
        {
            // A body that is not JSON leaves status and token unset.
        }

        // An expired status wins over whatever status code came with it.
        if (status == "expired")
        {
            return new Outcome.Expired();
        }

        // A 200 whose status is not activated falls to default. 409, 403 and 400 are mapped by
        // code alone, whatever status says.
        switch ((int)response.StatusCode)
        {
            case 200 when status == "activated":
                // Nothing is unlocked without the token.
                return string.IsNullOrEmpty(token) ? new Outcome.Unavailable() : new Outcome.Activated(token!);
            case 409:
                return new Outcome.InUse();
            case 403:
                return new Outcome.Revoked();
            case 400:
                return new Outcome.InvalidKey();
            default:
                AppLog.Write("SolreDex ACTIVATE unexpected reply {0} {1}", (int)response.StatusCode, status ?? "-");
                return new Outcome.Unavailable();
        }
    }

    /// <summary>
    /// Each reply maps to exactly one of these cases. Offline carries the exception message.
    /// </summary>
    public abstract record Outcome
    {
        public sealed record Activated(string Token) : Outcome;
        public sealed record InUse : Outcome;
        public sealed record InvalidKey : Outcome;
        public sealed record Revoked : Outcome;
        public sealed record Expired : Outcome;
        public sealed record Unavailable : Outcome;
        public sealed record Offline(string Detail) : Outcome;
    }
}
