/*
 * Holds one stock quantity change as an immutable record, with its time, store, platform, product
 * and before/after counts.
 */
namespace Norvetra;

/// <summary>
/// Record equality compares all eight fields, so identical changes compare equal.
/// </summary>
public sealed record StockHistoryEntry(
    DateTime At,
    string StoreName,
    string Platform,
    string ShelfNo,
    string ProductName,
    string Spec,
    long Before,
    long After);
