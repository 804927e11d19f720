/*
 * Supplies, as C# extension members, the newer .NET members the code calls on sequences, File,
 * Convert, SHA256, HttpContent, HttpRequestException, DecompressionMethods, int and string. Each
 * forwards to an older equivalent, so callers use the newer names unchanged.
 */
using System.Net;
using System.Security.Cryptography;

namespace AutoSearcher.Core;

/// <summary>
/// Newer .NET APIs that Mono's class library lacks, each written with what Mono has. Public, so
/// the program uses the same ones.
/// </summary>
public static class Compat
{
    extension<T>(IEnumerable<T> source)
    {
        // The first item for each key is kept and later duplicates are skipped lazily during
        // enumeration. Keys are compared with the default equality comparer.
        public IEnumerable<T> DistinctBy<TKey>(Func<T, TKey> key)
        {
            var seen = new HashSet<TKey>();
            foreach (var item in source) if (seen.Add(key(item))) yield return item;
        }
        // A null comparer makes OrderBy use Comparer<T>.Default.
        public IOrderedEnumerable<T> Order(IComparer<T>? comparer = null) => source.OrderBy(x => x, comparer);
        public IOrderedEnumerable<T> OrderDescending() => source.OrderByDescending(x => x);
    }
    extension(File)
    {
        public static void Move(string source, string destination, bool overwrite)
        {
            // Overwriting is done as two separate steps, a delete and then a move.
            if (overwrite && File.Exists(destination)) File.Delete(destination);
            File.Move(source, destination);
        }
    }
    extension(Convert)
    {
        // BitConverter gives "0A-FF" and removing the dashes gives "0AFF", upper case as in the
        // newer API.
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }
    extension(SHA256)
    {
        public static byte[] HashData(byte[] data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); }
    }
    extension(HttpContent content)
    {
        // The token is accepted for signature compatibility and ignored, so the reads cannot be
        // cancelled.
        public Task<string> ReadAsStringAsync(CancellationToken ct) => content.ReadAsStringAsync();
        public Task<Stream> ReadAsStreamAsync(CancellationToken ct) => content.ReadAsStreamAsync();
    }
    extension(HttpRequestException error)
    {
        // Mono's HttpClient never records the status on the exception.
        public HttpStatusCode? StatusCode => null;
    }
    extension(DecompressionMethods)
    {
        // Here "All" covers only GZip and Deflate.
        public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
    }
    extension(int)
    {
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    }
    extension(string text)
    {
        /// <summary>Code points as strings; a lone surrogate becomes U+FFFD.</summary>
        public IEnumerable<string> EnumerateRunes()
        {
            // The i++ inside Substring steps over the low surrogate of a pair, so "a😀" yields "a"
            // and "😀" rather than three items.
            for (int i = 0; i < text.Length; i++)
                if (char.IsSurrogatePair(text, i)) yield return text.Substring(i++, 2);
                else yield return char.IsSurrogate(text[i]) ? "\uFFFD" : text[i].ToString();
        }
    }
}
