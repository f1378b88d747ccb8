namespace Privedor.Guard.Datacenter;

/// <summary>
/// Remote update manifest (same JSON shape as standalone Privedor Guard).
/// </summary>
public sealed class DcUpdateManifest
{
    /// <summary>
    /// Nullable because the manifest may omit the list; callers must treat null like an empty list.
    /// </summary>
    public List<DcUpdateProduct>? Products { get; set; }
}

/// <summary>
/// Product entry in the remote update manifest.
/// </summary>
public sealed class DcUpdateProduct
{
    public string Product { get; set; } = "";
    public string Channel { get; set; } = "beta";
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    /// <summary>
    /// Expected hex digest of the download; an empty value from a missing field gives nothing to
    /// verify against.
    /// </summary>
    public string Sha256 { get; set; } = "";
}
