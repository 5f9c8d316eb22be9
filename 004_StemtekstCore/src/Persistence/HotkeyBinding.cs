namespace Stemtekst.Core.Persistence;

/// <summary>
/// A hotkey as its key tokens (<c>Ctrl Shift Alt Win</c>, then one key such as <c>Space</c> or
/// <c>F9</c>). Two bindings are equal when they hold the same keys in any order.
/// </summary>
public sealed class HotkeyBinding(IReadOnlyList<string> keys) : IEquatable<HotkeyBinding>
{
    public IReadOnlyList<string> Keys { get; } = keys;

    public bool Equals(HotkeyBinding? other) =>
        other is not null && new HashSet<string>(this.Keys, StringComparer.Ordinal).SetEquals(other.Keys);

    public override bool Equals(object? obj) => this.Equals(obj as HotkeyBinding);

    // Order-insensitive, to agree with Equals.
    public override int GetHashCode() =>
        this.Keys.Distinct(StringComparer.Ordinal).Aggregate(0, (hash, key) => hash ^ StringComparer.Ordinal.GetHashCode(key));

    public override string ToString() => string.Join("+", this.Keys);
}
