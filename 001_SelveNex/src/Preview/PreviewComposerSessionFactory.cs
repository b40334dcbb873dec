/*
 * Creates preview composer sessions from ComposerPreviewSamples seeds, each with a new
 * ComposerPreviewHost.
 */
using SelveNex.Composition;

namespace SelveNex.Preview;

internal sealed class PreviewComposerSessionFactory : IMailComposerSessionFactory
{
    public MailComposerSession Create(ComposerPreviewScenario scenario)
        => new(ComposerPreviewSamples.CreateSeed(scenario), new ComposerPreviewHost(), true, null);
}
