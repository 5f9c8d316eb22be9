namespace Stemtekst.Core.Audio;

/// <summary>Audio captured before recording begins; only the newest chunks are worth sending.</summary>
public sealed class PreRollBuffer(int capacity)
{
    private readonly Queue<AudioChunk> chunks = new();
    private readonly Lock gate = new();
    private long dropped;

    public long DroppedCount
    {
        get { using (this.gate.EnterScope()) { return this.dropped; } }
    }

    public void Add(AudioChunk chunk)
    {
        using (this.gate.EnterScope())
        {
            this.chunks.Enqueue(chunk);
            while (this.chunks.Count > capacity)
            {
                this.chunks.Dequeue();
                this.dropped++;
            }
        }
    }

    /// <summary>Oldest first, so the chunks keep their capture order.</summary>
    public IReadOnlyList<AudioChunk> Drain()
    {
        using (this.gate.EnterScope())
        {
            AudioChunk[] all = this.chunks.ToArray();
            this.chunks.Clear();
            return all;
        }
    }
}
