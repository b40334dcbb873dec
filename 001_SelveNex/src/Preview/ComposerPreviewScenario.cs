namespace SelveNex.Preview;

// Closed data-only vocabulary for make runpreview and hosted journey tests.
// These names intentionally carry no path, provider object, or
// account identity. The hosted CLI source in IxberexDev knows only its
// public prepare command; Mail resolves the numeric wire ordinal below.
internal enum ComposerPreviewScenario
{
    /// <summary>
    /// Wire value is the member position, so reordering breaks hosted tests.
    /// </summary>
    BeautifulDraft,
    FreshBlank,
    PreparingDraft,
    Autosaving,
    OfflineDraftSafe,
    InvalidRecipient,
    AttachmentStaging,
    AttachmentFailed,
    SendFailed,
    Sent,
    Scheduled,
    Discarded
}
