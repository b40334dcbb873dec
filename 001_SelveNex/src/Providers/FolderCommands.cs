/*
 * Binds one provider mailbox and folder to the manager's folder operations, so callers hold a
 * session instead of passing the mailbox and folder to each call. The interface gives the deletion
 * and removal members default bodies that return faulted NotSupportedException tasks, and its
 * capability flags default to false, so an implementer need supply only the identity properties
 * and the prepare, execute and discard trio. Review, plan and admission objects produced by the
 * prepare methods are handed back to the later calls, and the discard methods pass them back to
 * the manager when the caller abandons them.
 */
namespace SelveNex.Providers
{
    internal interface IFolderCommandSession
    {
        Guid MailboxId { get; }
        Guid ConnectionId { get; }
        string Address { get; }
        string Folder { get; }
        bool IsGmail { get; }
        bool IsLocalOnly => false;
        bool SupportsQueuedRemoval => false;
        bool MovesDeletedFolderToTrash => false;
        /// <summary>
        /// Returns a faulted task instead of throwing, so the NotSupportedException surfaces when
        /// the caller awaits, not at the call site.
        /// </summary>
        Task<FolderDeletionReview> ReviewFolderDeletionAsync(CancellationToken token)
            => Task.FromException<FolderDeletionReview>(new NotSupportedException());
        Task DeleteReviewedFolderAsync(FolderDeletionReview review, CancellationToken token)
            => Task.FromException(new NotSupportedException());
        /// <summary>
        /// Does nothing by default, so discarding a review is harmless on implementers without
        /// folder deletion.
        /// </summary>
        void DiscardFolderDeletion(FolderDeletionReview review) { }
        Task<FolderRemovalReview> PrepareRemovalAsync(MailMessageAction action, CancellationToken token)
            => Task.FromException<FolderRemovalReview>(new NotSupportedException());
        Task<FolderRemovalReview> PrepareRefreshedEmptyAsync(FolderRemovalReview previous, CancellationToken token)
            => Task.FromException<FolderRemovalReview>(new NotSupportedException());
        Task<FolderRemovalAdmission> QueueRemovalAsync(FolderRemovalReview review, CancellationToken token)
            => Task.FromException<FolderRemovalAdmission>(new NotSupportedException());
        void DiscardRemovalReview(FolderRemovalReview review) { }
        Task<FolderActionPlan> PrepareAsync(MailMessageAction action,
            IProgress<FolderActionProgress> progress, CancellationToken token);
        Task<FolderActionResult> ExecuteAsync(FolderActionPlan plan,
            IProgress<FolderActionProgress> progress, CancellationToken token);
        void Discard(FolderActionPlan plan);
    }

    internal sealed class FolderCommandSession : IFolderCommandSession
    {
        private readonly ProviderMailboxManager manager;
        private readonly ProviderMailbox mailbox;
        private readonly string folder;
        /// <summary>
        /// Passed only to PrepareRemovalAsync; when the constructor gets no snapshot this stays
        /// null and the manager receives null.
        /// </summary>
        private readonly LocalFolderHeaderSnapshot preferredSnapshot;


        public FolderCommandSession(ProviderMailboxManager manager,
            ProviderMailbox mailbox, string folder,
            LocalFolderHeaderSnapshot preferredSnapshot = null)
        {
            this.manager = manager;
            this.mailbox = mailbox;
            this.folder = folder;
            this.preferredSnapshot = preferredSnapshot;
        }


        public Guid MailboxId => mailbox.Id;
        public Guid ConnectionId => mailbox.ConnectionId;
        public string Address => mailbox.Address;
        public string Folder => folder;
        public bool IsGmail => mailbox.IsGmail;
        /// <summary>
        /// POP3 mailboxes are reported as local-only.
        /// </summary>
        public bool IsLocalOnly => mailbox.IsPop3;
        /// <summary>
        /// Unlike the interface default, this session always reports that it supports queued
        /// removal.
        /// </summary>
        public bool SupportsQueuedRemoval => true;
        /// <summary>
        /// The null-conditional access makes a mailbox without a custom connection compare null
        /// with Exchange, which gives false.
        /// </summary>
        public bool MovesDeletedFolderToTrash =>
            mailbox.CustomConnection?.Protocol == CustomMailProtocol.Exchange;

        public Task<FolderDeletionReview> ReviewFolderDeletionAsync(
            CancellationToken token)
            => manager.ReviewFolderDeletionAsync(mailbox, folder, token);

        public Task DeleteReviewedFolderAsync(FolderDeletionReview review,
            CancellationToken token)
        {
            // Rejects a review made for another mailbox or folder by returning a faulted task
            // rather than throwing. The path check uses string inequality, which is ordinal and
            // case-sensitive, so a review for "Projects" fails on a session for "projects".
            if (review.Mailbox != mailbox
                || review.Target.Path != folder)
                return Task.FromException(new ProviderMailboxException(
                    "folder_action_plan_invalid"));
            return manager.DeleteReviewedFolderAsync(review, token);
        }

        public void DiscardFolderDeletion(FolderDeletionReview review)
            => manager.DiscardFolderDeletion(review);
        public Task<FolderRemovalReview> PrepareRemovalAsync(MailMessageAction action,
            CancellationToken token)
            => manager.PrepareFolderRemovalAsync(mailbox, folder, action, token,
                preferredSnapshot);

        public Task<FolderRemovalReview> PrepareRefreshedEmptyAsync(
            FolderRemovalReview previous, CancellationToken token)
            => manager.PrepareRefreshedEmptyAsync(mailbox, folder, previous, token);

        public Task<FolderRemovalAdmission> QueueRemovalAsync(
            FolderRemovalReview review, CancellationToken token)
            => manager.QueueFolderRemovalAsync(review, token);

        public void DiscardRemovalReview(FolderRemovalReview review)
            => manager.DiscardFolderRemovalReview(review);

        public Task<FolderActionPlan> PrepareAsync(MailMessageAction action,
            IProgress<FolderActionProgress> progress, CancellationToken token) =>
            manager.PrepareFolderActionAsync(mailbox, folder, action,
                progress, token);

        public Task<FolderActionResult> ExecuteAsync(FolderActionPlan plan,
            IProgress<FolderActionProgress> progress, CancellationToken token) =>
            manager.ExecuteFolderActionAsync(plan, progress, token);

        public void Discard(FolderActionPlan plan) =>
            manager.DiscardFolderActionPlan(plan);
    }
}
