/*
 * Mutable data holders for launcher state, with one InstalledFile per string key; Telepitett and
 * Sha256 start empty rather than null.
 */
namespace SelveRo;

// --- a launcher saját állapota (allapot.json) ---

public sealed class LocalState
{
    public string? JatekMappa { get; set; }
    public bool SteamenAt { get; set; }
    public Dictionary<string, InstalledFile> Telepitett { get; set; } = new();
}

public sealed class InstalledFile
{
    public string Sha256 { get; set; } = "";
    public long Meret { get; set; }
    public long Modositva { get; set; }
}
