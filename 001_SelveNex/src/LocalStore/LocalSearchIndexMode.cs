/*
 * Choices for the local search index: private, unencrypted or off.
 */
namespace SelveNex.LocalStore;

internal enum LocalSearchIndexMode
{
    Private,
    Unencrypted,
    Off
}
