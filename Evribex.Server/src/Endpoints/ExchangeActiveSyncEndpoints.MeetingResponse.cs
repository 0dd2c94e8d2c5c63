using System.Threading.RateLimiting;
using System.Xml.Linq;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.ActiveSync;
using Evribex.Protocols.Calendar;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class ExchangeActiveSyncEndpoints
{
    /// <summary>
    /// Builds one MeetingResponse/Result per Request element, in request order; a failing request
    /// yields Status 2 and processing continues with the next one.
    /// </summary>
    private static async Task<XDocument?> ModifyMeetingResponseAsync(XDocument reqXml,
        int easVersion, IMailStore store, Principal user, IBlobStore blobStore, CancellationToken ct)
    {
        XNamespace mr = EasWbxmlCodec.NsMeetingResponse;
        var respEls = new XElement(mr + "MeetingResponse");

        var svc = CurrentEas.Value?.Service<CalendarService>();

        foreach (var req in reqXml.Descendants().Where(e => e.Name.LocalName == "Request"))
        {
            var requestId = ChildText("RequestId", req);
            var longId = ChildText("LongId", req);
            var collectionId = ChildText("CollectionId", req);
            var answerRaw = ChildText("UserResponse", req);
            // EAS MeetingResponse UserResponse is a number (1/2/3).
            var disposition = answerRaw switch
            {
                "1" => "ACCEPTED",
                "2" => "TENTATIVE",
                "3" => "DECLINED",
                _ => string.Empty,
            };

            var sendResp = req.Elements().FirstOrDefault(e => e.Name.LocalName == "SendResponse");
            // The server sends the reply itself only for protocol version 16.0 or later when
            // SendResponse is present.
            var backendSend = easVersion >= 160 && sendResp is not null;
            var replyBody = sendResp?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Data")
                ?.Value?.Trim();
            // An empty or whitespace-only reply body counts as no body.
            var replyBodyOrNull = replyBody is { Length: > 0 } ? replyBody : null;
            // The occurrence clicked in a recurring invite is the optional
            // InstanceId element.
            var instanceUtc = EasCalendarMapper.ParseUtc(ChildText("InstanceId", req));

            var prResult = new XElement(mr + "Result");
            if (requestId.Length > 0)
                prResult.Add(new XElement(mr + "RequestId", requestId));

            // Status 2 without a calendar service or for any UserResponse other than 1, 2 or 3.
            if (svc is null || disposition.Length == 0)
            {
                prResult.Add(new XElement(mr + "Status", "2")); // error
                respEls.Add(prResult);
                continue;
            }

            var calendar = CalendarObject.Create("-//garnonia GmbH//evribex Calendar 1.3//DE");
            var mailContext = await MeetingMailContextAsync(calendar, store, ct);

            // LongId wins over RequestId as the message token; a token with colons is reduced to
            // the part after the last colon before it is parsed as a Guid.
            var msgTok = longId.Length > 0 ? longId : requestId;
            // Treated as a mailbox message when LongId is present, the collection is
            // "mbx:"-prefixed, or an unprefixed collection comes with a Guid token; otherwise
            // RequestId is taken as a calendar item href.
            var isMessageRef = longId.Length > 0
                || collectionId.StartsWith("mbx:", StringComparison.OrdinalIgnoreCase)
                || (!collectionId.Contains(':') && Guid.TryParse(msgTok, out _));

            MailMessageMeta? meta = null;
            var found = isMessageRef & Guid.TryParse(
                msgTok.Contains(':') ? msgTok[(msgTok.LastIndexOf(':') + 1)..] : msgTok, out var mid);
            if (found)
            {
                meta = await store.GetMessageByIdAsync(mid, ct);
                found = meta is not null;
            }

            CalendarSaveResult result;
            // The message must belong to the caller and not be soft-deleted; anything else falls
            // through to NOT_FOUND, never to the calendar path, because isMessageRef is still
            // true.
            if (found && meta!.PrincipalId == user.Id && meta.DeletedAtUtc is null)
            {
                // Extracted from the stored invite blob.
                MimeKit.MimeMessage invite;
                await using (var stored = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct))
                {
                    // A missing blob is reported as Status 2 right away, skipping the answer and
                    // the move.
                    if (stored is null)
                    {
                        prResult.Add(new XElement(mr + "Status", "2"));
                        respEls.Add(prResult);
                        continue;
                    }
                    invite = await MimeKit.MimeMessage.LoadAsync(stored, ct);
                }
                result = await svc.AnswerMessageInviteAsync(
                    user, invite, disposition, replyBodyOrNull, backendSend, mailContext, ct);
                if (result.Ok)
                {
                    // Move the answered invite to the trash folder.
                    var trash = (await store.ListMailboxesAsync(user.Id, ct))
                        .FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Trash);
                    // The move is skipped when no trash folder exists or the invite already sits
                    // in it.
                    if (trash is not null && trash.Id != meta.MailboxId)
                        await store.MoveMessageAsync(meta.Id, trash.Id, ct);
                }
            }
            else if (!isMessageRef && requestId.Length > 0)
            {
                DateTimeOffset? occurrenceId = null;
                // The occurrence is resolved only when InstanceId parsed and the item in the
                // "default" calendar has a master event; otherwise the answer applies to the whole
                // series.
                if (instanceUtc is { } instant)
                {
                    var collection = await store.GetDavCollectionBySlugAsync(
                        user.Id, DavCollectionKind.Calendar, "default", ct);
                    if (collection is not null)
                    {
                        var item = await store.GetDavItemByHrefAsync(collection.Id, requestId, ct);
                        if (item is not null)
                        {
                            var cal = CalendarObject.Parse(item.RawData);
                            if (cal is not null && cal.Master is not null)
                                occurrenceId = EasCalendarMapper.OccurrenceId(cal, instant);
                        }
                    }
                }
                result = await svc.RespondAsync(
                    user, requestId, disposition, replyBodyOrNull, occurrenceId, backendSend, mailContext, ct);
            }
            else
            {
                result = new CalendarSaveResult(false, "NOT_FOUND", null, null, null, null, 0, 0, null);
            }

            prResult.Add(new XElement(mr + "Status", result.Ok ? "1" : "2"));
            // CalendarId is returned only for accepted or tentative answers that produced an href,
            // since a declined meeting leaves no calendar entry for the client to show.
            if (result.Ok && disposition != "DECLINED" && !string.IsNullOrEmpty(result.HrefName))
                prResult.Add(new XElement(mr + "CalendarId", result.HrefName));
            respEls.Add(prResult);
        }

        return new XDocument(respEls);
    }

}
