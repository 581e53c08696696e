/*
 * Immutable record structs carry scan results to the UI: findings, shadow copy summaries,
 * duplicate groups with their members, and per-disk health. DiskHealthDto also maps numeric media
 * and bus codes to short labels, and derives a trouble flag and a first reason from shared
 * thresholds.
 */
using System.Collections.Generic;

namespace Reclaim.Ipc;

// Flattened results sent to the UI. Only what the screens actually read.

public readonly record struct FindingDto(
    string Name, int Count, long Allocated, long Logical,
    int Files, int LargestNodeId, string LargestPath);

/// <summary>
/// Oldest and newest times travel as raw long values, not DateTime.
/// </summary>
public readonly record struct ShadowDto(
    int Count, long OldestFileTime, long NewestFileTime,
    long UsedBytes, long AllocatedBytes, long MaxBytes);

public readonly record struct DuplicateMemberDto(int NodeId, string Path);

/// <summary>
/// Size, Total and Wasted arrive precomputed, and nothing here checks them against Members.
/// </summary>
public readonly record struct DuplicateGroupDto(
    long Size, int Total, long Wasted,
    IReadOnlyList<DuplicateMemberDto> Members);

/// <summary>
/// Why tests causes in the same order as Trouble, so Wear 95 with Temperature 70 yields "95% worn".
/// A temperature of 200 or more is ignored by both.
/// </summary>
public readonly record struct DiskHealthDto(
    char Drive, string Model, int MediaType, int BusType, int Health,
    long SizeBytes, bool HasCounters, int Temperature, int TemperatureMax, int Wear,
    long PowerOnHours, long UncorrectedErrors, bool PredictFailure)
{
    // Windows STORAGE_BUS_TYPE / MEDIA_TYPE / HealthStatus.
    public const int HealthHealthy = 0, HealthWarning = 1, HealthUnhealthy = 2, HealthUnknown = 5;

    /// <summary>
    /// Unlisted codes give an empty label, so MediaType 0 yields "".
    /// </summary>
    public string Media => MediaType switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "" };

    /// <summary>
    /// Unlisted bus codes likewise give "".
    /// </summary>
    public string Bus => BusType switch
    {
        17 => "NVMe", 11 => "SATA", 7 => "USB", 10 => "SAS",
        8 => "RAID", 12 => "SD", 13 => "MMC", 1 => "SCSI", 3 => "ATA",
        14 => "virtual", _ => "",
    };

    // Something here is worth saying out loud.
    public bool Trouble => PredictFailure || Health is HealthWarning or HealthUnhealthy
        || (HasCounters && (Wear >= 90 || UncorrectedErrors > 0
                            || (Temperature is >= 65 and < 200)));

    // First complaint, for the front page.
    public string Why
        => PredictFailure ? "failure predicted"
         : Health == HealthUnhealthy ? "unhealthy"
         : Health == HealthWarning ? "warning"
         : HasCounters && Wear >= 90 ? $"{Wear}% worn"
         : HasCounters && UncorrectedErrors > 0 ? $"{UncorrectedErrors:N0} uncorrected errors"
         : HasCounters && Temperature is >= 65 and < 200 ? $"{Temperature} °C"
         : "";
}
