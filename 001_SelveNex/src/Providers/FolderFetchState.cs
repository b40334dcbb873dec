using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using MailKit;
using MimeKit;

namespace SelveNex.Providers;

/// <summary>A non-durable processed count, total, and failed workers for one fetch.</summary>
/// <param name="Index">The zero-based selected-folder index.</param>
/// <param name="Folder">The opaque folder path.</param>
/// <param name="Processed">The count of finished folder workers.</param>
/// <param name="Total">The immutable bounded iteration total, or null before completion.</param>
/// <param name="Failed">The count of failed folder workers.</param>
/// <param name="State">A localisation key in English.</param>
internal sealed record FolderFetchState(int Index, string Folder, long Processed, int? Total,
    long Failed, string State)
{
    /// <summary>A non-durable percentage that cannot exceed 100.</summary>
    public double Percent => Total is > 0 ? Math.Clamp(100d * Processed / Total.Value, 0, 100) : 0;

    /// <summary>A content-free detail, not a durable result claim.</summary>
    public string Detail => $"{Processed:N0}{(Total is { } count ? $" / {count:N0}" : " / discovering")}" +
                             $" · {State}" + (Failed > 0 ? $" · {Failed:N0} failed" : "");
}
