/*
 * Holds a decoded VIN report and fetches one from NHTSA. VinDecoding builds the request URL, the
 * response body is read with a size and time cap, and VinDecoding parses the text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AutoSearcher.Core;

public sealed record VinReport(string Vin, string ProviderId, string ProviderName, string SourceUrl, DateTimeOffset RetrievedAt,
    List<VinField> Fields, string Text, string Method)
{
    /// <summary>
    /// Joins VIN and provider id, so the same VIN decoded by two providers gets two distinct ids.
    /// </summary>
    public string Id => Vin + ":" + ProviderId;
    public string Display => $"{Vin} · {ProviderName} · {RetrievedAt.ToLocalTime():dd.MM.yyyy HH:mm}";
    public string ExportText()
    {
        var sb = new StringBuilder($"VIN: {Vin}\nŹródło: {SourceUrl}\nZapisano: {RetrievedAt.ToLocalTime():g}\n{Method}\n\n");
        // A header is written only when the section differs from the previous field's, so fields
        // must arrive grouped by section. Fields with an empty section get no header.
        var section = ""; foreach (var f in Fields) { if (section != f.Section) { section = f.Section; sb.AppendLine().AppendLine(section); } sb.AppendLine(f.Name + ": " + f.Value); }
        sb.Append(Text); return sb.ToString();
    }
}

public static class VinNhtsaClient
{
    /// <summary>
    /// Redirects are off, so a 3xx reply fails EnsureSuccessStatusCode.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(25) };
    public static async Task<VinReport> Decode(string vin, CancellationToken cancellationToken)
    {
        using var response = await Client.GetAsync(VinDecoding.NhtsaUrl(vin), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Checked before EnsureSuccessStatusCode so rate limiting gets its own message.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            throw new HttpRequestException("NHTSA ograniczyła liczbę zapytań. Spróbuj później.");
        response.EnsureSuccessStatusCode();
        // A separate 25-second limit covers reading the body and still honours the caller's
        // cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromSeconds(25));
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192]; int n;
        // The cap is checked before each write. For example, 995,000 buffered bytes plus an
        // 8,192-byte chunk exceeds 1,000,000 and throws.
        while ((n = await stream.ReadAsync(chunk, timeout.Token)) > 0) { if (buffer.Length + n > 1_000_000) throw new InvalidDataException("Odpowiedź dekodera jest zbyt duża."); buffer.Write(chunk, 0, n); }
        return VinDecoding.ParseNhtsa(vin, Encoding.UTF8.GetString(buffer.ToArray()));
    }
}
