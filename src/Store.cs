/*
 * Defines an immutable record that holds one store's display data. Its last three fields default
 * to empty strings.
 */
namespace Norvetra;

public record Store(
    int Sequence,
    string Name,
    string Id,
    string Platform,
    string City,
    string Sales,
    string Score,
    string StoreStatus,
    string Authorization,
    string Group,
    string Note,
    string CreatedAt,
    DateTime? LastRefreshed,
    bool IsChosen,
    string ProfileKey = "",
    string Phone = "",
    string AvatarUrl = "");
