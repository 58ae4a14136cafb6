/*
 * Immutable records for an available update and its optional patches, each with a URL and SHA-256
 * hash.
 */
namespace Norvetra;

public sealed record UpdateInfo(
    string Version,
    string DownloadUrl,
    string Sha256,
    string Notes,
    bool Mandatory,
    List<UpdatePatch>? Patches = null);

public sealed record UpdatePatch(string From, string Url, string Sha256);
