using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Cashier.Stripe;

/// <summary>
/// Thin wrapper over the card-payment REST API: form-encoded requests, JSON responses, and every
/// non-success status or non-JSON body surfaced as StripeException.
/// </summary>
public sealed class StripeClient
{
    /// <summary>
    /// Fiecare apel vorbeste despre un obiect cu forma lui, iar campurile mereu
    /// prezente (charges.data[].amount, payment_intent.status) depind de versiune.
    /// Nu mai e „cea mai recenta".
    /// </summary>
    public const string ApiVersion = "2025-03-31.basil";

    /// <summary>
    /// Unic pentru tot procesul: SocketsHttpHandler aduce pana la un pool
    /// nou de sockets si jumatate de MB de buffere per client, iar nimic de
    /// aici nu difera intre doua procesari — nici natura conexiunii:
    /// puncte mici pe aceeasi gazda, una la cateva secunde, in bursturi.
    /// </summary>
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(40),
    };

    /// <summary>
    /// Defaults to the shared process-wide client; a caller-supplied HttpClient is used as given
    /// and never disposed here.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _secretKey;
    private readonly Uri _baseUri;

    public StripeClient(string secretKey, HttpClient? http = null, Uri? baseUri = null)
    {
        if (string.IsNullOrWhiteSpace(secretKey))
        {
            throw new ArgumentException("Cheia Stripe lipseste.", nameof(secretKey));
        }

        // Trimmed once so a pasted key with stray whitespace still authenticates and the test-mode
        // check sees the same value.
        _secretKey = secretKey.Trim();
        _http = http ?? SharedHttp;
        // The base URI ends with a slash, so relative paths resolve beneath it rather than
        // replacing the last segment.
        _baseUri = baseUri ?? new Uri("https://api.stripe.com/");
    }

    /// <summary>Cheile de test Stripe incep cu "sk_test_", cele live cu "sk_live_".</summary>
    public bool IsTestMode => _secretKey.Contains("_test_", StringComparison.Ordinal);

    public Task<JsonElement> GetAsync(string path, IEnumerable<KeyValuePair<string, string>>? query, CancellationToken ct)
        => SendAsync(HttpMethod.Get, path, query, null, ct);

    /// <param name="idempotencyKey">
    /// Pentru apeluri care creeaza sau modifica resursa pe baza platii: reincercarea
    /// aceluiasi apel dupa o expirare a clientului nu mai creeaza sau repeta
    /// efectul.
    /// </param>
    public Task<JsonElement> PostAsync(
        string path,
        IEnumerable<KeyValuePair<string, string>> form,
        CancellationToken ct,
        string? idempotencyKey = null)
        => SendAsync(HttpMethod.Post, path, form, idempotencyKey, ct);

    public Task<JsonElement> DeleteAsync(string path, CancellationToken ct)
        => SendAsync(HttpMethod.Delete, path, null, null, ct);

    private async Task<JsonElement> SendAsync(
        HttpMethod method,
        string path,
        IEnumerable<KeyValuePair<string, string>>? parameters,
        string? idempotencyKey,
        CancellationToken ct)
    {
        // Null parameters give an empty string, which yields a bare URL for GET or DELETE and an
        // empty form body for POST.
        var encoded = parameters is null ? string.Empty : Encode(parameters);

        // Only non-POST calls carry the encoded parameters in the query string; POST sends them as
        // the body instead.
        var requestUri = new Uri(
            _baseUri,
            method == HttpMethod.Post || encoded.Length == 0 ? path : path + "?" + encoded);

        using var request = new HttpRequestMessage(method, requestUri);

        // Cheia secreta ramane in header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _secretKey);
        // Pinning the version on every request keeps response shapes fixed regardless of the
        // account's default version.
        request.Headers.Add("Stripe-Version", ApiVersion);
        request.Headers.UserAgent.ParseAdd(Licensing.LicenseConfig.UserAgent);

        // Sent only when the caller gives one, so GET and DELETE never carry the header.
        if (idempotencyKey is not null)
        {
            request.Headers.Add("Idempotency-Key", idempotencyKey);
        }

        if (method == HttpMethod.Post)
        {
            request.Content = new StringContent(encoded, Encoding.UTF8, "application/x-www-form-urlencoded");
        }

        // Response and request are both disposed at the end of the method; nothing read from them
        // may escape except the cloned JSON.
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        JsonElement parsed;
        try
        {
            // An empty body parses as an empty object, so a successful empty response returns an
            // Object element instead of throwing.
            using var document = JsonDocument.Parse(string.IsNullOrEmpty(body) ? "{}" : body);

            // Clone() inainte sa inchidem documentul: RootElement traieste cat traieste el.
            parsed = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Corp non-JSON (de obicei o pagina de eroare de la un intermediar) — tot ca StripeException.
            throw new StripeException(response.StatusCode, null, null,
                $"Stripe a raspuns {(int)response.StatusCode} fara JSON.");
        }

        // The body is parsed before the status check so error responses can still expose type,
        // code and message.
        if (!response.IsSuccessStatusCode)
        {
            // A missing error object leaves a default element, which the Str helper treats as
            // absent, giving null type and code.
            var error = parsed.TryGetProperty("error", out var e) ? e : default;

            throw new StripeException(
                response.StatusCode,
                Str(error, "type"),
                Str(error, "code"),
                Str(error, "message") ?? $"Stripe a raspuns {(int)response.StatusCode}.");
        }

        return parsed;
    }

    /// <summary>
    /// Both keys and values are escaped, so bracketed names such as "metadata[order]" travel
    /// encoded; a null value becomes "key=" rather than being dropped.
    /// </summary>
    public static string Encode(IEnumerable<KeyValuePair<string, string>> parameters)
        => string.Join('&', parameters.Select(
            p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));

    /// <summary>
    /// The helpers below return null, false or default for a missing field, a wrong JSON kind, or a
    /// non-object parent, so they can be chained over partial responses without checks.
    /// </summary>
    public static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// GetInt64 throws on a number with a fraction or one outside the long range; only integer
    /// fields should be read here.
    /// </summary>
    public static long? Long(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64()
            : null;

    /// <summary>
    /// Only a JSON true counts; false, null, a missing field or a string "true" all give false.
    /// </summary>
    public static bool Bool(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>Returneaza subobiectul — fie ca e expandat {...}, fie doar id-ul (șir).</summary>
    public static JsonElement Obj(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    /// <summary>
    /// Returns the id whether the field holds a bare id string or an expanded object; any other
    /// kind gives null.
    /// </summary>
    public static string? Id(JsonElement e, string name)
    {
        var v = Obj(e, name);

        return v.ValueKind switch
        {
            JsonValueKind.Object => Str(v, "id"),
            JsonValueKind.String => v.GetString(),
            _ => null,
        };
    }

    /// <summary>
    /// Reads Unix seconds, so 1700000000 becomes 2023-11-14 22:13:20 UTC.
    /// </summary>
    public static DateTimeOffset? Time(JsonElement e, string name)
        => Long(e, name) is { } t ? DateTimeOffset.FromUnixTimeSeconds(t) : null;
}
