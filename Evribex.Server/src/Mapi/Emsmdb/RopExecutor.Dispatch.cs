/*
 * Routes each decoded ROP request to the handler for its concrete request type, and for a few
 * kinds writes a short fixed response directly. Routing is one type-pattern switch, and several
 * request types carry more than one operation, so those are split further by their RopId. Handlers
 * write their output into the shared MapiWriter or fail by throwing RopException with a MapiError.
 * Only the asynchronous handlers receive the cancellation token. Any request that no case matches
 * has its RopId added to Unsupported before the not-supported exception is thrown.
 */
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Auth;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// MS-OXCROPS executor: dispatches decoded ROP requests to their handlers,
/// which append the response ROPs to the output buffer. Unhandled ROPs are
/// recorded and answered with a not-supported error.
/// </summary>
public sealed partial class RopExecutor
{
    /// <summary>
    /// Produces no return value: the result is whatever the chosen handler appends to w, or a
    /// RopException. Every await uses ConfigureAwait(false), so continuations do not resume on a
    /// captured synchronization context.
    /// </summary>
    private async Task DispatchAsync(RopRequest req, MapiWriter w, CancellationToken ct)
    {
        // Cases are tried top to bottom and the first match wins. A guarded case for a type must
        // therefore stay above that type's unguarded case, or the guarded one can never be
        // reached. For example, moving the RopMessageIdsRequest fallback above its SetReadFlags
        // case would send SetReadFlags requests to DeleteMessagesAsync.
        switch (req)
        {
            case RopLogonRequest rq: await HandleLogonAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopOpenFolderRequest rq: await OpenFolderAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopCreateFolderRequest rq: await CreateFolderAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopDeleteFolderRequest rq: await DeleteFolderAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopMoveFolderRequest rq: await MoveFolderAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopEmptyFolderRequest rq: await EmptyFolderAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopGetTableRequest rq: await GetTableAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopSetColumnsRequest rq: SetColumns(rq, w); break;
            case RopSortTableRequest rq: SortTable(rq, w); break;
            case RopRestrictRequest rq: Restrict(rq, w); break;
            case RopQueryRowsRequest rq: await QueryRowsAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopSeekRowRequest rq: await SeekRowAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopSeekRowBookmarkRequest rq: await SeekRowBookmarkAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopSeekRowFractionalRequest rq: await SeekRowFractionalAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopFindRowRequest rq: await FindRowAsync(rq, w, ct).ConfigureAwait(false); break;
            // RopBookmarkRequest has only these two guarded cases and no fallback. A bookmark
            // request with any other RopId matches nothing below and ends in default, where it is
            // recorded as unsupported.
            case RopBookmarkRequest rq when rq.RopId == RopId.FreeBookmark: FreeBookmark(rq, w); break;
            case RopBookmarkRequest rq when rq.RopId == RopId.SetCollapseState: await SetCollapseStateAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopExpandRowRequest rq: await ExpandCollapseRowAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopGetCollapseStateRequest rq: await GetCollapseStateAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopGetPropertiesSpecificRequest rq: await GetPropertiesSpecificAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopGetPropertiesAllRequest rq: await GetPropertiesAllAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopSetPropertiesRequest rq: await SetPropertiesAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopTagsRequest rq: await ExecuteDeletePropertiesAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopGetPropertyIdsFromNamesRequest rq: await GetPropertyIdsFromNamesAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopGetNamesFromPropertyIdsRequest rq: await GetNamesFromPropertyIdsAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopQueryNamedPropertiesRequest rq: await QueryNamedPropertiesAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopOpenMessageRequest rq: await RopOpenMessageAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopCreateMessageRequest rq: await CreateMessageAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopSaveChangesMessageRequest rq: await SaveChangesMessageAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopModifyRecipientsRequest rq: ModifyRecipients(rq, w); break;
            case RopReadRecipientsRequest rq: ReadRecipients(rq, w); break;
            case RopSetMessageReadFlagRequest rq: await SetMessageReadFlagAsync(rq, w, ct).ConfigureAwait(false); break;
            // The unguarded case on the next line catches every other RopMessageIdsRequest, so all
            // message-id requests except SetReadFlags go to DeleteMessagesAsync.
            case RopMessageIdsRequest rq when rq.RopId == RopId.SetReadFlags: await SetReadFlagsAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopMessageIdsRequest rq: await DeleteMessagesAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopMoveCopyMessagesRequest rq: await MoveCopyMessagesAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopSubmitMessageRequest rq: await SubmitMessageAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopTransportSendRequest rq: await TransportSendAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopAbortSubmitRequest rq: await AbortSubmitAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopOpenAttachmentRequest rq: await OpenAttachmentAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopAttachmentIdRequest rq: DeleteAttachment(rq, w); break;
            case RopSaveChangesAttachmentRequest rq: SaveChangesAttachment(rq, w); break;
            case RopOpenEmbeddedMessageRequest rq: await OpenEmbeddedMessageAsync(rq, w, ct).ConfigureAwait(false); break;
            // Only ModifyPermissions is singled out here. Every other RopModifyRowsRequest is
            // handled as a rules change by ModifyRulesAsync.
            case RopModifyRowsRequest rq when rq.RopId == RopId.ModifyPermissions: await ModifyPermissionsAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopModifyRowsRequest rq: await ModifyRulesAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopCopyToStreamRequest rq: await CopyToStreamAsync(rq, w, ct).ConfigureAwait(false); break;
            // RopCreatingRequest is matched in three separate places: CloneStream here,
            // SynchronizationGetTransferState further down, and CreateAttachment after the
            // RopUnknown case. Any other RopId of this type reaches default.
            case RopCreatingRequest rq when rq.RopId == RopId.CloneStream: CloneStream(rq, w); break;
            // Input<StreamObject> is called before WriteHeader, so the header is written only
            // after that call returns.
            case RopRegionStreamRequest rq: Input<StreamObject>(rq); WriteHeader(w, rq); break;
            case RopPerUserInformationRequest rq when rq.RopId == RopId.ReadPerUserInformation: ReadPerUserInformation(rq, w); break;
            // Every per-user-information request other than ReadPerUserInformation gets a header
            // with no body.
            case RopPerUserInformationRequest others: WriteHeader(w, others); break;
            case RopProgressRequest rq: Progress(rq, w); break;
            case RopSpoolerMessageRequest rq: WriteHeader(w, rq); break;
            case RopFastTransferSourceListRequest rq: await FastTransferSourceListAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopFastTransferDestinationConfigureRequest rq: FastTransferDestinationConfigure(rq, w); break;
            case RopFastTransferDestinationPutBufferRequest rq: await FastTransferDestinationPutBufferAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopOpenStreamRequest rq: await OpenStreamAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopReadStreamRequest rq: ReadStream(rq, w); break;
            case RopWriteStreamRequest rq: await WriteStreamAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopSeekStreamRequest rq: SeekStream(rq, w); break;
            case RopSetStreamSizeRequest rq: SetStreamSize(rq, w); break;
            case RopReceiveFolderRequest rq when rq.RopId == RopId.GetReceiveFolder: await GetReceiveFolderAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopReceiveFolderRequest others: WriteHeader(w, others); break;
            case RopRegisterNotificationRequest rq: RegisterNotification(rq, w); break;
            case RopSetSearchCriteriaRequest rq: await SetSearchCriteriaAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopGetSearchCriteriaRequest rq: await GetSearchCriteriaAsync(rq, w, ct).ConfigureAwait(false); break;
            // For GetOwningServers the header is followed by two zero-valued 16-bit fields.
            case RopFolderIdRequest rq when rq.RopId == RopId.GetOwningServers:
                WriteHeader(w, rq);
                w.WriteUInt16(0);
                w.WriteUInt16(0);
                break;
            // Every other folder-id request gets the header plus one zero byte.
            case RopFolderIdRequest others:
                WriteHeader(w, others);
                w.WriteByte(0);
                break;
            case RopObjectIdRequest rq: LongTermIdFromId(rq, w); break;
            case RopLongTermIdRequest rq when rq.RopId == RopId.IdFromLongTermId: IdFromLongTermId(rq, w); break;
            // A long-term-id request other than IdFromLongTermId fails with NotFound instead of
            // NotSupported, and its RopId is not added to Unsupported.
            case RopLongTermIdRequest rq: throw new RopException(MapiError.NotFound);
            // The response body is just a zero 16-bit value after the header.
            case RopGuidRequest rq:
                WriteHeader(w, rq);
                w.WriteUInt16(0);
                break;
            // The body is fixed: one byte with value 1, then two zero 16-bit values.
            case RopOptionsDataRequest rq:
                WriteHeader(w, rq);
                w.WriteByte(1);
                w.WriteUInt16(0);
                w.WriteUInt16(0);
                break;
            case RopGetLocalReplicaIdsRequest rq: await HandleGetLocalReplicaIdsAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopSetMessageStatusRequest rq: await MessageStatusAsync(rq, w, ct).ConfigureAwait(false); break;
            // RopCopyTo and RopCopyProperties share one implementation, with tagsIncluded
            // selecting how the tag list is read. CopyTo passes its excluded tags with
            // tagsIncluded false and forwards its own sub-object flag. CopyProperties passes its
            // listed tags with tagsIncluded true and never requests sub-objects.
            case RopCopyToRequest rq: await CopyPropertiesAsync(rq, rq.WantSubObjects, rq.CopyFlags, rq.ExcludedTags, tagsIncluded: false, w, ct).ConfigureAwait(false); break;
            case RopCopyPropertiesRequest rq: await CopyPropertiesAsync(rq, wantSubObjects: false, rq.CopyFlags, rq.Tags, tagsIncluded: true, w, ct).ConfigureAwait(false); break;
            case RopSynchronizationConfigureRequest rq: SynchronizationConfigure(rq, w); break;
            case RopFastTransferSourceGetBufferRequest rq: await FastTransferGetBufferAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopFastTransferSourceCopyRequest rq: await FastTransferCopyAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopUploadStateStreamBeginRequest rq: UploadStateBegin(rq, w); break;
            case RopUploadStateStreamContinueRequest rq: UploadStateContinue(rq, w); break;
            // RopSimpleRequest is split three ways. UploadStateStreamEnd and
            // SetLocalReplicaMidsetDeleted are picked out first, and the unguarded case below
            // sends every remaining simple request to SimpleAsync. Both guarded cases must stay
            // above it.
            case RopSimpleRequest rq when rq.RopId == RopId.SynchronizationUploadStateStreamEnd: UploadStateEnd(rq, w); break;
            case RopCreatingRequest rq when rq.RopId == RopId.SynchronizationGetTransferState: GetTransferState(rq, w); break;
            // SetLocalReplicaMidsetDeleted is answered with a bare header and changes no state in
            // this method.
            case RopSimpleRequest rq when rq.RopId == RopId.SetLocalReplicaMidsetDeleted: WriteHeader(w, rq); break;
            case RopSimpleRequest rq:
                await SimpleAsync(rq, w, ct).ConfigureAwait(false);
                break;
            case RopOpenCollectorRequest rq: OpenCollector(rq, w); break;
            case RopImportMessageChangeRequest rq: await ImportMessageChangeAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopImportHierarchyChangeRequest rq: await ImportHierarchyChangeAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopImportDeletesRequest rq: await ImportDeletesAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopImportReadStateChangesRequest rq: await ImportReadStateChangesAsync(rq, w, ct).ConfigureAwait(false); break;
            case RopImportMessageMoveRequest rq: await ImportMessageMoveAsync(rq, w, ct).ConfigureAwait(false); break;
            // Requests that decoded into RopUnknown are recorded under their own RopId and then
            // fail with NotSupported, the same as the default case.
            case RopUnknown rq: Unsupported.Add(rq.RopId); throw new RopException(MapiError.NotSupported);
            // This case sits below RopUnknown but matches a different type, so it is still
            // reachable. It must stay above default for CreateAttachment to be handled.
            case RopCreatingRequest rq when rq.RopId == RopId.CreateAttachment: CreateAttachment(rq, w); break;
            // Reached by any request type with no case here, and by guarded types whose RopId
            // matched none of their guards. Adding to Unsupported comes before the throw, so the
            // id is recorded even though the caller only sees the exception.
            default:
                Unsupported.Add(req.RopId);
                throw new RopException(MapiError.NotSupported);
        }
    }
}
