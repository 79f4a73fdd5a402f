using System.ComponentModel.DataAnnotations.Schema;

namespace GALREVAN.SLibrary.Entities.Sercurity;

/// <summary>
/// A forbidden password, kept as its fingerprint (Base64 SHA-256). MatchType "Exact" compares the
/// fingerprint as a whole. A null ApplicationId applies to every application.
/// </summary>
[Table("PasswordBlacklists")]
public class PasswordBlacklist
{
    public Guid Id { get; set; }
    public Guid? ApplicationId { get; set; }
    public string PasswordFingerprint { get; set; } = string.Empty;
    public string MatchType { get; set; } = "Exact";
    public bool IsActive { get; set; } = true;
}
