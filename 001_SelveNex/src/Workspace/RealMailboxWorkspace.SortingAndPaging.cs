/*
 * Keeps the selected folder's locally sorted, paged and unread-only message list in step with the
 * header store, and runs the startup and tray-restore checks of inbox read state. SortCoreAsync is
 * the central path: it starts a selection generation, reuses or rebuilds the LocalFolderSortIndex,
 * prepares rows on the thread pool and publishes them only while that generation is still current.
 * Page moves read 50-header slices from the same index through LoadSortedPage. Pending folder-read
 * previews end through the helpers at the top, and PublishEndedReadPreviewsAsync later notifies
 * the rows they touched. The startup and tray checks share _startupUsingSavedFlags, which stays
 * set when read state could not be confirmed.
 */
using SelveNex.Providers;
using SelveNex.Responders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace SelveNex.Workspace;
internal sealed partial class RealMailboxWorkspace:IRealMailboxWorkspace,IMailboxDataSource,IAsyncDisposable
{
/// <summary>
/// Every pending folder read that holds this row marks it overridden and ends its preview for that
/// read's id, so a later completion does not treat the row as part of that read.
/// </summary>
private void CancelFolderReadPresentationForRow(string id)
{
    foreach(var pending in _pendingFolderReads.Values)
if(pending.Rows.TryGetValue(id,out var row)){pending.Overridden.Add(id);row.EndReadPreview(pending.Id,false,true);}
}
private void EndFolderReadPresentation(PendingFolderRead pending,bool succeeded)
{
    // Only the pending read still registered under its mailbox and folder key can end. A replaced
    // or already removed instance returns here, so repeated calls do nothing.
    if(!_pendingFolderReads.TryGetValue((pending.Mailbox,pending.Folder),out var current)||!ReferenceEquals(current,pending))return;
    _pendingFolderReads.Remove((pending.Mailbox,pending.Folder));
    // The preview is checked before it is ended. A row gets the current header revision (0 with no
    // manager) recorded as displayed only when the read succeeded, the row carried this read's
    // preview and the row is now read.
    foreach(var row in pending.Rows){bool hadPreview=row.Value.HasReadPreview(pending.Id);row.Value.EndReadPreview(pending.Id,false,true);if(succeeded&&hadPreview&&!row.Value.IsUnread)_displayedReadRevisions[row.Key]=_manager?.HeaderRevision??0;}
    pending.Preview.End();foreach(var n in pending.Nodes)n.EndReadPreview(pending.Id);
}
private void SupersedeFolderReadPresentation(PendingFolderRead pending)
{
    if(!_pendingFolderReads.TryGetValue((pending.Mailbox,pending.Folder),out var current)||!ReferenceEquals(current,pending))return;
    // Rows are not ended one by one here. Raising _supersededPreviewRevision leaves the pending
    // notifications for PublishEndedReadPreviewsAsync to deliver.
    _pendingFolderReads.Remove((pending.Mailbox,pending.Folder));pending.Superseded=true;_supersededPreviewRevision++;pending.Preview.End();
    foreach(var n in pending.Nodes)n.EndReadPreview(pending.Id);pending.Rows.Clear();pending.Overridden.Clear();pending.Nodes.Clear();
}
private async Task PublishEndedReadPreviewsAsync(CancellationToken token)
{
    // Work is needed only when the superseded revision has moved past the last published one; for
    // example superseded 3 and published 2 triggers a scan.
    var revision=_supersededPreviewRevision;if(_publishedPreviewRevision==revision||_disposed)return;
    if(_rows.Count==0){_publishedPreviewRevision=revision;return;}
    var retained=Messages.ToArray();
    // The scan runs on the thread pool over an array copy, so later changes to Messages do not
    // affect it.
    var rows=await Task.Run(()=>retained.Where(row=>row.HasEndedReadPreviewNotification).ToArray(),token);
    token.ThrowIfCancellationRequested();if(_disposed)return;
    // A row is notified only if it is still the instance stored for its id; rows replaced during
    // the await are skipped.
    foreach(var row in rows) if(_rows.TryGetValue(row.Id,out var state)&&ReferenceEquals(state.Item3,row))row.NotifyEndedReadPreview();
    // If another supersede happened during the await, the published mark is left behind so the
    // next call scans again.
    if(_supersededPreviewRevision==revision)_publishedPreviewRevision=revision;
}
private void ClearRemovedMailboxView()
{
    // Cancelling the selection and raising both generation counters makes in-flight sorts and
    // loads see a mismatch and drop their results.
    _selection?.Cancel();_selection?.Dispose();_selection=null;_generation++;_mailboxGroupsGeneration++;_navigating=false;ResetSelectedFolderPreparation();ClearVerifiedDownloadCoverage();ClearLocalSort();
    _selected=null;FolderPath=null;_folderInventory=Array.Empty<ProviderFolder>();FolderTree=Array.Empty<MailboxFolderNode>();_next=null;_before=null;_hasMore=false;_startingRetention=null;IsLoading=false;_bodyRequests.Clear();_activeReadingRow=_manualUnreadRow=null;_rows.Clear();
    PublishMessageOrder(Array.Empty<MailMessageItem>(),true);PageSummary=RetentionSummary="";FetchProgress=null;GetMailFeedback=null;
}
public async Task<ResponderCapture?> CaptureResponderAsync(MailMessageItem row,ResponderMode mode,CancellationToken token){
// Returns null when no manager exists or the row is not tracked; otherwise the stored mailbox and
// folder values for the row go to the manager.
if(_manager==null||!_rows.TryGetValue(row.Id,out var state))return null;
return await _manager.CaptureResponderAsync(state.Item1,state.Item2,mode,token).ConfigureAwait(false);
}
public MailFolderSort?Sort{get;private set;}
public bool PaginationEnabled{get;private set;}
public string?NewestMessageId{get;private set;}
public MailTableArrival? LatestArrival{get;private set;}
public bool HasPrevious=>PagedMessageList&&IsLocallySorted&&_sortOffset>0&&!IsLoading;
public async Task SetPaginationAsync(bool enabled,CancellationToken token)
{
    if(enabled==PaginationEnabled)return;
    // With no folder selected only the flag changes; otherwise a full re-sort applies the new
    // paging mode, falling back from the current sort to the saved preference, then to Received.
    if(_manager==null||_selected==null||FolderPath==null){PaginationEnabled=enabled;Notify();return;}
    await SortCoreAsync(Sort??_sortPreferences.Load(_selected.Id,FolderPath)??new(MailFolderSortField.Received,true),false,token,enabled);
}
public Task LoadPreviousPageAsync(CancellationToken token){
    // Moves back one 50-row page synchronously, for example from offset 100 to 50.
    if(HasPrevious)LoadSortedPage(_sortOffset-50,token);
    return Task.CompletedTask;
}
/// <summary>
/// An index built for another mailbox or folder does not count, so stale results never read as the
/// current sort.
/// </summary>
public bool IsLocallySorted=>Sort!=null&&_sortIndex is{ } index&&index.Capture.Mailbox==_selected&&index.Capture.Folder==FolderPath;
public string SortSummary{get{
        if(_sortNotice!=null)return _sortNotice;
        return IsLocallySorted?$"Sorted locally across {_sortIndex!.Count:N0} folder headers · {(_sortIndex.Capture.Complete?"Complete at last reconciliation":"Initial download incomplete; all available local headers included")}. No server sorting."+
        (_sortIndex.UnavailableHeaders>0?$" {_sortIndex.UnavailableHeaders:N0} messages have unavailable server details.":""):"";
}}
private void ClearLocalSort(){_sortIndex?.Dispose();_sortIndex=null;Sort=null;_sortOffset=0;_sortNotice=null;NewestMessageId=null;LatestArrival=null;}
public Task SortAsync(MailFolderSort sort,CancellationToken token)=>SortCoreAsync(sort,false,token,null,true);
private async Task SortCoreAsync(MailFolderSort sort,bool refresh,CancellationToken token,bool?pagination=null,bool remember=false,bool background=false,LocalFolderHeaderSnapshot? preparedSnapshot=null,bool restorePage=false)
{
    if(_disposed||_manager==null||_selected is not{}box||FolderPath is not{}folder)return;
    if(!Enum.IsDefined(sort.Field))throw new ArgumentOutOfRangeException(nameof(sort));
    // A refresh during an explicit sort is deferred. The flags are set here, and the finally block
    // below queues progress once the last explicit operation ends.
    if(refresh&&_explicitSortOperations>0){_headersDirty=true;_explicitRefreshPending=true;QueueProgress();return;}
    // Background passes are not counted, so they neither block refreshes nor trigger the deferred
    // queue.
    bool explicitOperation=!background;if(explicitOperation)_explicitSortOperations++;
    bool oldMore=_hasMore;bool paginationPreference=pagination??PaginationEnabled;
    bool unread=_unreadBrowsing;
    // Unread browsing turns off the paged projection while keeping the user's paging preference in
    // paginationPreference.
    bool paginated=paginationPreference&&!unread;string oldPage=PageSummary;CancellationToken cancel=CancellationToken.None;int generation=-1;LocalFolderSortIndex? candidate=null;
    try
    {
        // A background pass over a list that is already sorted stays quiet: no status text, and
        // StartSelection receives false for its last two flags.
        bool quiet=background&&IsLocallySorted;
        cancel=StartSelection(token,false,!quiet,!quiet);generation=_generation;_hasMore=false;
        long revision=_manager.HeaderRevision;var previous=IsLocallySorted?_sortIndex!.Capture:null;
        // If the local list is already for this exact folder/revision but presentation,
        // pagination or unread mode changed, reuse it. Only a new header revision—or
        // an explicit refresh—forces another complete folder snapshot/projection.
        var index=IsLocallySorted&&!refresh&&_sortRevision==revision?_sortIndex:null;
        if(index==null)
        {
            if(!quiet){Status="Sorting local folder headers…";_sortNotice=Status;PageSummary="Ordering all locally available headers";Notify();}
            var snapshot=preparedSnapshot is { } prepared&&prepared.Mailbox==box&&prepared.Folder==folder
                ? prepared
                : await _manager.LocalFolderHeadersAsync(box,folder,cancel);
            cancel.ThrowIfCancellationRequested();
            var priorCapture=quiet?_sortIndex?.Capture:null;
            // In quiet mode the old capture is compared with the new snapshot off the UI thread.
            // When they match and the unread and paging modes have not changed, only the revision
            // is recorded and the rebuild is skipped.
            bool alreadyCurrent=priorCapture!=null&&await Task.Run(()=>SameCapture(priorCapture,snapshot),cancel);
            cancel.ThrowIfCancellationRequested();
            if(alreadyCurrent&&_projectedUnreadBrowsing==unread&&PaginationEnabled==paginationPreference)
            {
                _sortRevision=revision;_hasMore=oldMore;await PublishEndedReadPreviewsAsync(cancel);return;
            }
            if(!quiet){Status=$"Ordering {snapshot.TotalCount:N0} local folder headers…";_sortNotice=Status;Notify();}
            // _sortBuild lets only one index build run at a time.
            await _sortBuild.WaitAsync(cancel);
            try{
                candidate=await Task.Run(()=>new LocalFolderSortIndex(snapshot),cancel);
            }
            finally{_sortBuild.Release();}
            cancel.ThrowIfCancellationRequested();
            // A newer selection wins. The unused candidate is disposed in the finally block.
            if(_disposed||generation!=_generation)return;
            index=candidate;
        }
        if(background)await WaitForListRefreshAsync(cancel);
        // An empty index starts with no prior rows; otherwise a copy of the current rows is handed
        // to PrepareTablePage.
        var prior=index.Count==0?new(StringComparer.Ordinal):_rows.ToDictionary(r=>r.Key,r=>r.Value,StringComparer.Ordinal);
        // Normal browsing publishes the table page; unread browsing lists every unread header.
        var prepared2=await Task.Run(()=>
        {
            var page=PrepareTablePage(box,index,sort,unread,paginated,refresh,restorePage,previous,prior,cancel);
            // In unread mode only unread rows and their presentation changes are kept, and the
            // offset is reported as 0.
            if(!unread)return page;
            var rows=new PreparedHeaderRows();
            foreach(var row in page.Items.Where(item=>item.IsUnread))rows.Add(row.Id,page.Rows[row.Id]);
            foreach(var id in page.Rows.PresentationChanges.Where(rows.ContainsKey))rows.PresentationChanges.Add(id);
            return (rows,rows.Values.Select(r=>r.Row).ToArray(),0,page.NewestId,page.Arrival);
        },cancel);
        if(refresh)await WaitForListRefreshAsync(cancel);cancel.ThrowIfCancellationRequested();if(_disposed||generation!=_generation)return;
        // A background result captured before a later mailbox action is discarded, and the headers
        // are marked dirty so a new pass runs.
        if(background&&revision<_manager.PerMailboxActionRevision(box.Id)){_explicitRefreshPending=_headersDirty=true;_hasMore=oldMore;QueueProgress();return;}
        // Setting candidate to null stops the finally block from disposing the index that is now
        // in use.
        if(candidate!=null){_sortIndex?.Dispose();_sortIndex=candidate;candidate=null;_sortRevision=revision;}
        bool paged=paginationPreference;
        bool presentationChanged=Sort!=sort||PaginationEnabled!=paged||_projectedUnreadBrowsing!=unread;
        Sort=sort;PaginationEnabled=paged;_projectedUnreadBrowsing=unread;
        // With paging preferred but unread mode active, the saved offset is kept, so turning
        // unread mode off can restore the same page.
        if(paginated||!paged)_sortOffset=prepared2.Item3;
        NewestMessageId=prepared2.Item4;
        _next=null;
        _before=null;
        LatestArrival=prepared2.Item5;
        _localPreview=false;
        _sortNotice=null;
        PublishSortedHeaders(prepared2.Item1,prepared2.Item2,revision,presentationChanged);
        UpdateSortedPageStatus();
        await PublishEndedReadPreviewsAsync(cancel);
        UpdateSelectedFolderCoverage(_sortIndex.Capture);
        if(remember&&!_sortPreferences.TrySave(box.Id,folder,sort)){_sortNotice="Sort applied for this session. The sort preference could not be saved; check local profile access.";Status=_sortNotice;}
    }catch(OperationCanceledException){if(!_disposed&&generation==_generation){_hasMore=oldMore;PageSummary=oldPage;_sortNotice=null;Status="Local list update cancelled. Previous messages and display mode are unchanged.";}}
    catch(Exception ex)
    {
        // Errors are reported only for the current, uncancelled generation, and the earlier page
        // summary is restored.
        if(!_disposed&&generation==_generation&&!cancel.IsCancellationRequested)
        {
            _hasMore=oldMore;
            PageSummary=oldPage;
            Status=ex is ProviderMailboxException pmex&&pmex.Code is "headers_incomplete"or"header_snapshot_unavailable"
                ? "Local headers could not be read. Existing messages are preserved; synchronization is independent of sorting."
                : ex is ProviderMailboxException budget&&budget.Code is "header_snapshot_limit"or"snapshot_limit"
                ? "This folder exceeds the available local-sort preparation budget. Saved messages remain available; complete ordering could not finish."
                : "The complete local folder list could not be prepared. Refresh and retry; existing messages and any previous complete local list are preserved.";
            _sortNotice=Status;
        }
    }finally{
        try{
            // The nested finally lowers the explicit-operation count even if disposal or Notify
            // throws.
            candidate?.Dispose();if(!_disposed&&generation==_generation){IsLoading=false;Notify();}
        }finally
        {
            if(explicitOperation&&--_explicitSortOperations==0&&_headersDirty)QueueProgress();
        }
    }
}
/// <summary>
/// Advances one 50-row page only when the paged list says more remain.
/// </summary>
private void LoadNextSortedPage(CancellationToken token)
{if(!PagedMessageList||!IsLocallySorted||!_hasMore)return;LoadSortedPage(_sortOffset+50,token);}
private void LoadSortedPage(int offset,CancellationToken token){
    if(!PagedMessageList||!IsLocallySorted||_selected is not{}box)return;
    token.ThrowIfCancellationRequested();
    // The page is read synchronously from the in-memory index at the given offset.
    var headers=_sortIndex!.GetPage(Sort!,offset,50);
    StartSelection(token,true);_sortOffset=offset;LatestArrival=null;
    try{PresentHeaders(box,headers);UpdateSortedPageStatus();}finally{IsLoading=false;Notify();}
}
/// <summary>
/// For example offset 50, 50 shown and 120 total gives 100 &lt; 120, so more remain, and the
/// summary reads 51–100 of 120.
/// </summary>
private void UpdateSortedPageStatus(){var total=_sortIndex!.Count;_hasMore=PagedMessageList&&_sortOffset+Messages.Count<total;
        PageSummary=PagedMessageList
            ?(total==0?"0 messages · Entire local folder list":$"{_sortOffset+1:N0}–{_sortOffset+Messages.Count:N0} of {total:N0} · {(_sortIndex.Capture.Complete?"Entire folder sorted locally":"All local headers sorted · Download incomplete")}")
            :$"{total:N0} messages · Continuous scrolling · {(_sortIndex.Capture.Complete?"Entire folder sorted locally":"All local headers sorted · Download incomplete")}";
        Status=SortSummary+(IsConnected?" Connected.":" Offline · Saved local list available.");}

/// <summary>
/// The notice applies only while the same mailbox and folder recorded at startup are on display.
/// </summary>
public string? StartupReadNotice=>_startupNoticeScope is { } scope&&scope.Mailbox==_selected&&scope.Folder==FolderPath?"Inbox opened with saved read status.":null;
public void OpenSavedInboxNow()
{
    if(!IsCheckingStartupInbox)return;
    // Cancelling both checks ends them early; _openSavedInbox also stops a new startup check from
    // starting.
    _openSavedInbox=true;_startupReadCheck?.Cancel();_trayReadRefresh?.Cancel();
}
private async Task CheckStartupInboxAsync(ProviderMailbox box,CancellationToken token)
{
    if(box.IsPop3||_manager is not{ } manager||!IsCheckingStartupInbox)return;
    // The mailbox is marked as showing saved flags up front. Only a refresh that returns true
    // clears the mark.
    _startupUsingSavedFlags=box;
    // No check runs when the user chose the saved inbox, or when the mailbox is offline and cannot
    // reconnect automatically.
    if(_openSavedInbox||!manager.Connected(box)&&(!manager.AutomaticSyncEnabled||!manager.CanRecoverConnection(box)))return;
    using var budget=CancellationTokenSource.CreateLinkedTokenSource(token,_lifetime.Token);
    _startupReadCheck=budget;
    budget.CancelAfter(StartupReadBudget);
    var checkToken=budget.Token;
    var observation=Task.Run(()=>manager.RefreshStartupInboxReadStateAsync(box,checkToken),checkToken);
    try{
        if(await observation.WaitAsync(checkToken))_startupUsingSavedFlags=null;
    }catch(OperationCanceledException) when(!token.IsCancellationRequested&&!_lifetime.IsCancellationRequested){}
    catch(OperationCanceledException){throw;}
    catch(Exception){}
    finally{
        _startupReadCheck=null;
        // An abandoned refresh gets a continuation that reads its exception, so the fault is
        // observed.
        if(!observation.IsCompletedSuccessfully)_=observation.ContinueWith(t=>{_=t.Exception;},CancellationToken.None,TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
    }
}
public void SetInboxViewHidden(bool hidden)
{
    var now=_clock.GetUtcNow();
    // Only the first hide time is kept, and hiding cancels any running tray recheck.
    if(hidden){_hiddenAt??=now;_trayReadRefresh?.Cancel();return;}
    var hiddenAt=_hiddenAt;_hiddenAt=null;
    // A restore triggers a recheck only after the view was hidden for at least
    // TrayRestoreDebounce.
    if(_disposed||IsCheckingStartupInbox||hiddenAt==null||now-hiddenAt.Value<TrayRestoreDebounce)return;
    // Rechecks apply only to a non-POP3 main mailbox whose root inbox is the displayed folder.
    if(_selected is not{ } box||_manager is not{ } manager||box.IsPop3||_mainMailboxId is{ } mainId&&mainId!=box.Id||!_folderInventory.Any(folder=>folder.Path==FolderPath&&MailFolderPresentation.IsRootInbox(folder)))return;
    if(!manager.Connected(box)&&(!manager.AutomaticSyncEnabled||!manager.CanRecoverConnection(box)))return;
    _=RecheckRestoredInboxAsync(manager,box,FolderPath);
}
private async Task RecheckRestoredInboxAsync(ProviderMailboxManager manager,ProviderMailbox box,string folder)
{
    bool IsDisplayingInbox()=>_selected==box&&FolderPath==folder;
    using var budget=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
    // The budget is linked only to the workspace lifetime, so caller cancellation does not apply
    // here.
    budget.CancelAfter(StartupReadBudget);_trayReadRefresh=budget;_openSavedInbox=false;_startupNoticeScope=null;IsCheckingStartupInbox=true;Notify();ProviderFolder? inbox=null;
    try{
        await CheckStartupInboxAsync(box,budget.Token);budget.Token.ThrowIfCancellationRequested();
        if(_startupUsingSavedFlags!=null||!IsDisplayingInbox())return;
        long requiredRevision=manager.HeaderRevision;
        var folders=await manager.FoldersAsync(box,budget.Token).WaitAsync(budget.Token);budget.Token.ThrowIfCancellationRequested();
        if(!IsDisplayingInbox())return;inbox=folders.FirstOrDefault(candidate=>MailFolderPresentation.IsRootInbox(candidate));
        ApplyFolderInventory(folders);MailboxGroups.FirstOrDefault(group=>group.Mailbox.Id==box.Id)?.Update(ChoiceFor(box),folders);
        // The re-sort runs in the background and only when the index predates the header revision
        // taken before the folder fetch.
        if(_sortRevision<requiredRevision)await SortCoreAsync(Sort??new(MailFolderSortField.Received,true),true,budget.Token,null,false,true).WaitAsync(budget.Token);
        if(IsDisplayingInbox()&&_sortRevision<requiredRevision)_startupUsingSavedFlags=box;
        budget.Token.ThrowIfCancellationRequested();
    }catch(Exception){
        // Do not present rows as verified-read when the check timed out or failed.
        _startupUsingSavedFlags=box;
    }finally{
        _trayReadRefresh=null;
        if(!_disposed&&IsCheckingStartupInbox)
        {
            // If the user navigated away, the inbox is finished without a notice scope.
            if(_selected==box&&FolderPath==folder)FinishStartupInbox(box,inbox??_folderInventory.FirstOrDefault(f=>f.Path==folder));else FinishStartupInbox();
            Notify();QueueProgress();
        }
    }
}
private void FinishStartupInbox(ProviderMailbox? box=null,ProviderFolder? inbox=null)
{
    IsCheckingStartupInbox=false;
    // The notice is scoped only when this mailbox is still marked as showing saved flags and the
    // displayed folder is the inbox.
    if(box!=null&&inbox!=null&&box==_startupUsingSavedFlags&&FolderPath==inbox.Path){_startupNoticeScope=(box,inbox.Path);_openedSavedAt=DateTimeOffset.UtcNow;}
    _startupUsingSavedFlags=null;
    if(box!=null&&box==_mainInboxMailbox&&inbox!=null)
    {
        // For the main inbox mailbox, the fresh inbox is applied directly and its unread count is
        // published.
        SetMainInboxFolder(inbox);PublishMainInboxUnread();return;
    }
    if(_mainInboxMailbox!=null)QueueMainInboxUnreadRefresh();
}
private bool PagedMessageList=>PaginationEnabled&&!_unreadBrowsing;
private int? SelectedUnreadBadge=>_folderInventory.FirstOrDefault(folder=>folder.Path==FolderPath)?.UnreadCount;
/// <summary>
/// Unread view is still preparing while a local preview or load runs, or while an unread check for
/// this exact folder is recorded.
/// </summary>
public bool IsPreparingUnreadView=>_unreadBrowsing&&(IsLocalPreview||IsLoading||(_unreadCheck is{ } attempted&&attempted.Mailbox==_selected&&attempted.Folder==FolderPath));
public string? UnreadCoverageNotice
{
    get
    {
        if(!_unreadBrowsing||FolderPath==null)return null;
        if(IsPreparingUnreadView)return "Checking for unread messages…";
        if(PaginationEnabled&&!_projectedUnreadBrowsing)return "The unread view could not include every saved header. Refresh to check again.";
        int shown=_sortIndex?.UnreadCount??0;
        // For example a badge of 12 with 9 local unread headers shows that only 9 are available
        // locally.
        if(SelectedUnreadBadge is { } badge&&badge>shown)
            return $"The folder reports {badge:N0} unread. {shown:N0} are available locally. Refresh to check for the rest.";
        return _sortIndex?.Capture.Complete==true?null:"Showing unread messages from saved headers. This folder has not been fully checked.";
    }
}
public async Task SetUnreadBrowsingAsync(bool enabled,CancellationToken token)
{
    // Returns only when both the requested and the projected modes already match the request.
    if(_disposed||(_unreadBrowsing==enabled&&_projectedUnreadBrowsing==enabled))return;
    _unreadBrowsing=enabled;_attemptedUnreadCheck=null;
    // A re-sort is needed when paging is on, since the projection changes, or when unread mode
    // starts without a local index; the saved page is restored.
    if((PaginationEnabled||(enabled&&!IsLocallySorted))&&!_navigating&&_manager!=null&&_selected!=null&&FolderPath!=null)
        await SortCoreAsync(Sort??new(MailFolderSortField.Received,true),false,token,null,false,false,null,true);
    else
    {
        // Without paging the unread filter changes only the projection flag and no rebuild runs.
        if(!PaginationEnabled)_projectedUnreadBrowsing=enabled;
        Notify();
    }
}
}
