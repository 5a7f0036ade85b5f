using System.Security.Cryptography;
using System.Text;

namespace Verdict.RuleEngine.Dsl;

/// <summary>Hashes of canonical documents.</summary>
public static class DocumentHasher
{
    /// <summary>Lowercase hex SHA-256 of the UTF-8 text.</summary>
    public static string ComputeHashOfCanonical(string canonicalJson) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalJson)));
}
