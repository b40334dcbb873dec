/*
 * Records hold one archive upload's state, attempts, byte progress and error code, plus a page of
 * such statuses with an optional next-page sequence cursor.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelveNex.LocalStore;

internal sealed record LocalArchiveUploadStatus(long Sequence, Guid UploadId, string State, int Attempts, long AcceptedBytes, long TotalBytes, string ErrorCode, string? SourceFolder = null, Guid MessageId = default, bool CurrentConsent = true);
internal sealed record LocalArchiveUploadStatusPage(IReadOnlyList<LocalArchiveUploadStatus> Items, long? NextBeforeSequence);
