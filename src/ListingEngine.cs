/*
 * These immutable records describe store copy jobs: the items to copy, per-item progress and
 * outcomes, and store tags.
 */
using System.Text.Json;

namespace Norvetra;

public sealed record CopyJobItem(string SpuId, string Name);

public sealed record CopyRunProgress(int Index, int Total, string Name, string Status, string Message);

public sealed record CopyItemOutcome(string SpuId, string Name, string Status, string Message);

public sealed record StoreTag(string Id, string Name);
