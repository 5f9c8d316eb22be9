using System.Text.Json;
using System.Text.Json.Serialization;

namespace Stemtekst.Core.Persistence;

/// <summary>Appends one JSON line per transcript to <c>history.jsonl</c>, so an entry is never rewritten.</summary>
public sealed class JsonTranscriptHistoryStore(string root) : ITranscriptHistoryStore
{
    private const string FileName = "history.jsonl";

    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    private readonly object gate = new();
    private readonly string path = Path.Combine(root, FileName);

    public void Append(TranscriptEntry entry)
    {
        string line = JsonSerializer.Serialize(entry, Options) + "\n";
        lock (this.gate)
        {
            File.AppendAllText(this.path, line);
        }
    }

    public static void Delete(string root)
    {
        string path = Path.Combine(root, FileName);
        // Checked first because File.Delete throws when the folder itself is gone.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
