using System.Net.Http;

namespace Mode.Metrics;

/// <summary>The answer to one exchange; a null body means the server sent none.</summary>
public sealed record MetricsResponse(int Status, string? Body);

/// <summary>One HTTP exchange with the collector. Throwing means no answer.</summary>
public interface IMetricsTransport
{
    Task<MetricsResponse> SendAsync(string method, Uri url, byte[]? body, CancellationToken cancellationToken);
}

/// <summary>The transport used when the options name none.</summary>
internal sealed class HttpTransport : IMetricsTransport
{
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal HttpTransport(string userAgent) => http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);

    public async Task<MetricsResponse> SendAsync(string method, Uri url, byte[]? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), url);
        if (body != null) request.Content = new ByteArrayContent(body) { Headers = { { "Content-Type", "application/json" } } };
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return new MetricsResponse((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }
}
