namespace SelveNex.LocalStore;

// Keep native DPAPI out of LocalMailStore. Tests use an isolated
// implementation; production enables this only for the per-user database.
// Purpose labels are mandatory for every protected row and blob.
internal interface ILocalMailProtection
{
    /// <summary>
    /// The same context must be passed to Unprotect as to Protect.
    /// </summary>
    byte[] Protect(byte[] plaintext, string context);
    byte[] Unprotect(byte[] ciphertext, string context);
}
