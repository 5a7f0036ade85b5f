using System.Globalization;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>A contract schema version, written <c>id@vN</c>.</summary>
public readonly record struct ContractRef(string Id, int Version)
{
    /// <summary>Parses exactly <c>id@vN</c>: a non-empty id and an integer N of at least 1.</summary>
    public static bool TryParse(string? text, out ContractRef result)
    {
        result = default;
        var at = text?.LastIndexOf("@v", StringComparison.Ordinal) ?? -1;
        if (at <= 0
            || !int.TryParse(text.AsSpan(at + 2), NumberStyles.None, CultureInfo.InvariantCulture, out var version)
            || version < 1)
        {
            return false;
        }

        result = new ContractRef(text![..at], version);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => $"{Id}@v{Version}";
}
