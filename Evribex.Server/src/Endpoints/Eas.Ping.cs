/*
 * Answers ActiveSync Ping and remote-wipe Provision requests. For Ping, the heartbeat and folder
 * list come from the request or from per-device caches keyed by user and device. Folders whose
 * issued sync cursors already show changes are reported at once. Otherwise the request waits on
 * the event bus until a watched folder changes, the heartbeat runs out or the caller cancels.
 * TryEnterPing is paired with ExitPing in a finally block. For a wipe, the server either sends the
 * wipe directive or records the device's acknowledgement.
 */
using System;
using System.Linq;

namespace Evribex.Server.Endpoints
{
	public static partial class ExchangeActiveSyncEndpoints
	{
		private static async System.Threading.Tasks.Task<System.Xml.Linq.XDocument> HandlePingAsync(Evribex.Core.Domain.Principal user, System.Xml.Linq.XDocument reqXml, string deviceCacheKey, Evribex.Core.Events.IMailEventBus eventBus, System.Threading.CancellationToken ct)
		{
			System.Xml.Linq.XNamespace ns = Evribex.Protocols.ActiveSync.EasWbxmlCodec.NsPing;
			// The user id formatted with the N specifier; with deviceCacheKey it keys every
			// per-device cache used below.
			string usr = $"{user.Id:N}";
			int heartbeat;
			if (int.TryParse(((System.Xml.Linq.XContainer)reqXml).Descendants().FirstOrDefault(e => (e.Name.LocalName == "HeartbeatInterval"))?.Value, out var hb))
			{
				// Out-of-range values are pulled into 1..900 seconds, so 3600 becomes 900 and 0
				// becomes 1. The clamped value is cached for later Pings that omit
				// HeartbeatInterval.
				heartbeat = System.Math.Clamp(hb, 1, 900);
				LastPingHeartbeatByDevice.Set(usr, deviceCacheKey, heartbeat);
			}
			else if (!LastPingHeartbeatByDevice.TryGetValue(usr, deviceCacheKey, out heartbeat))
			{
				// Used only when neither the request nor the cache supplies a heartbeat.
				heartbeat = 60;
			}
			// Takes the trimmed Id child of each Folder element. A missing Id becomes empty and is
			// dropped, as is any id longer than 256 characters. Duplicates that differ only in
			// case are collapsed.
			string[] folderIds = ((System.Xml.Linq.XContainer)reqXml).Descendants().Where(e => e.Name.LocalName == "Folder").Select(delegate (System.Xml.Linq.XElement f)
			{
				System.Xml.Linq.XElement xElement = ((System.Xml.Linq.XContainer)f).Elements().FirstOrDefault(e => e.Name.LocalName == "Id");
				string obj;
				if (xElement != null)
				{
					string value = xElement.Value;
					obj = ((value != null) ? value.Trim() : null);
				}
				else
				{
					obj = null;
				}
				return obj ?? string.Empty;
			}).Where(delegate (string s)
			{
				int length = s.Length;
				return length > 0 && length <= 256;
			})
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToArray();
			// Too many folders returns status 6 with the limit in MaxFolders, before the cached
			// folder list is touched.
			if (folderIds.Length > MaxPingFolders)
			{
				return new System.Xml.Linq.XDocument(new object[1]
				{
					new System.Xml.Linq.XElement(ns + "Ping", new object[2]
					{
						new System.Xml.Linq.XElement(ns + "Status", (object)6),
						new System.Xml.Linq.XElement(ns + "MaxFolders", (object)MaxPingFolders.ToString(System.Globalization.CultureInfo.InvariantCulture))
					})
				});
			}
			// A non-empty list replaces the cached one and an empty list reuses it. With neither,
			// the watch set stays empty and only the heartbeat or cancellation can end the wait.
			if (folderIds.Length != 0)
			{
				LastPingFoldersByDevice.Set(usr, deviceCacheKey, folderIds);
			}
			else if (LastPingFoldersByDevice.TryGetValue(usr, deviceCacheKey, out var folders))
			{
				folderIds = folders;
			}
			// Both sets ignore case so that event keys match client ids regardless of case.
			System.Collections.Generic.HashSet<string> watchSet = folderIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
			System.Collections.Generic.HashSet<string> changedFolders = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Without a store, the cursor pre-check is skipped and the handler goes straight to
			// waiting.
			Evribex.Core.Abstractions.IMailStore store = CurrentEas.Value?.Service<Evribex.Core.Abstractions.IMailStore>();
			if (store != null)
			{
				string[] array = folderIds;
				foreach (string folder in array)
				{
					// Only folders with a cursor issued to this device, keyed as device|folder,
					// are checked; a folder never synced on this device is never reported here.
					if (IssuedCursorByDeviceFolder.TryGetValue(usr, string.Concat(deviceCacheKey, "|", folder), out var issuedCursor) && await FolderHasChangesSinceAsync(user, folder, issuedCursor, store, ct))
					{
						changedFolders.Add(folder);
					}
				}
			}
			// Changes already pending are answered with status 2 at once, without subscribing.
			if (changedFolders.Count > 0)
			{
				return new System.Xml.Linq.XDocument(new object[1]
				{
					new System.Xml.Linq.XElement(ns + "Ping", new object[2]
					{
						new System.Xml.Linq.XElement(ns + "Status", (object)2),
						new System.Xml.Linq.XElement(ns + "Folders", (object)((System.Collections.Generic.IEnumerable<string>)changedFolders).Select((System.Func<string, System.Xml.Linq.XElement>)((string k) => new System.Xml.Linq.XElement(ns + "Folder", (object)k))).ToArray())
					})
				});
			}
			// Cancels when the caller's token fires or when the heartbeat timer set below expires.
			System.Threading.CancellationTokenSource linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
			try
			{
				linked.CancelAfter(System.TimeSpan.FromSeconds(heartbeat));
				// Status 8 is returned when the ping cannot be entered. The inner try starts after
				// this point, so ExitPing runs only for a ping that was entered.
				if (!TryEnterPing(user.Id, usr + "|" + deviceCacheKey, linked))
				{
					return new System.Xml.Linq.XDocument(new object[1]
					{
						new System.Xml.Linq.XElement(ns + "Ping", (object)new System.Xml.Linq.XElement(ns + "Status", (object)8))
					});
				}
				try
				{
					System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<string>> sharedOwners = ((CurrentSharedCalendars.Value != null) ? (await CurrentSharedCalendars.Value.OwnerSlugsAsync(user, ct)) : new System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<string>>());
					string firedKey = null;
					try
					{
						// Only message arrival, flag and expunge events and calendar, contacts,
						// notes and tasks changes reach the loop.
						await foreach (Evribex.Core.Events.ServerEvent evt in eventBus.SubscribeAsync((Evribex.Core.Events.ServerEvent e) => e is Evribex.Core.Events.MessageArrivedEvent || e is Evribex.Core.Events.MessageFlagsChangedEvent || e is Evribex.Core.Events.MessageExpungedEvent || e is Evribex.Core.Events.GroupwareChangedEvent gce && (gce.Kind == Evribex.Core.Domain.DavCollectionKind.Calendar || gce.Kind == Evribex.Core.Domain.DavCollectionKind.Contacts || gce.Kind == Evribex.Core.Domain.DavCollectionKind.Notes || gce.Kind == Evribex.Core.Domain.DavCollectionKind.Tasks), linked.Token))
						{
							// The key must match the folder id form the client sent. A calendar
							// owned by another principal is named through
							// SharedCalendarDav.SlugFor, while contacts, notes and tasks from
							// other principals give null and are ignored.
							string key = evt switch
							{
								Evribex.Core.Events.GroupwareChangedEvent gce => gce.Kind switch
								{
									Evribex.Core.Domain.DavCollectionKind.Calendar when gce.PrincipalId != user.Id => "cal:" + Evribex.Server.Services.SharedCalendarDav.SlugFor(gce.PrincipalId, gce.Slug), 
									Evribex.Core.Domain.DavCollectionKind.Calendar => "cal:" + gce.Slug, 
									_ when gce.PrincipalId != user.Id => null, 
									Evribex.Core.Domain.DavCollectionKind.Contacts => "card:" + gce.Slug, 
									Evribex.Core.Domain.DavCollectionKind.Notes => "notes:" + gce.Slug, 
									Evribex.Core.Domain.DavCollectionKind.Tasks => "tasks:" + gce.Slug, 
									_ => null, 
								}, 
								Evribex.Core.Events.MessageArrivedEvent a => $"mbx:{a.MailboxId:N}", 
								Evribex.Core.Events.MessageFlagsChangedEvent f => $"mbx:{f.MailboxId:N}", 
								Evribex.Core.Events.MessageExpungedEvent x => $"mbx:{x.MailboxId:N}", 
								_ => null, 
							};
							if (key != null && watchSet.Contains(key))
							{
								// The first match shortens the remaining wait to 1.5 s so further
								// changes join the same reply; a change 10 s into a 60 s heartbeat
								// gives a reply at about 11.5 s.
								if (changedFolders.Count == 0)
								{
									linked.CancelAfter(System.TimeSpan.FromMilliseconds(1500.0));
								}
								changedFolders.Add(key);
								firedKey = key;
							}
						}
					}
					catch (System.OperationCanceledException) when (!ct.IsCancellationRequested)
					{
					}
					// Reached after the heartbeat or the 1.5 s window expires; only cancellation
					// by the caller propagates out of the loop.
					if (firedKey != null)
					{
						return new System.Xml.Linq.XDocument(new object[1]
						{
							new System.Xml.Linq.XElement(ns + "Ping", new object[2]
							{
								new System.Xml.Linq.XElement(ns + "Status", (object)2),
								new System.Xml.Linq.XElement(ns + "Folders", (object)((System.Collections.Generic.IEnumerable<string>)changedFolders).Select((System.Func<string, System.Xml.Linq.XElement>)((string k) => new System.Xml.Linq.XElement(ns + "Folder", (object)k))).ToArray())
							})
						});
					}
					// Status 1 means the heartbeat ran out with no watched change.
					return new System.Xml.Linq.XDocument(new object[1]
					{
						new System.Xml.Linq.XElement(ns + "Ping", (object)new System.Xml.Linq.XElement(ns + "Status", (object)1))
					});
				}
				finally
				{
					// Uses the same key and token source that TryEnterPing received.
					ExitPing(user.Id, usr + "|" + deviceCacheKey, linked);
				}
			}
			finally
			{
				linked?.Dispose();
			}
		}

		private static async System.Threading.Tasks.Task<System.Xml.Linq.XDocument> HandleRemoteWipeProvisionAsync(Evribex.Core.Domain.Principal user, System.Xml.Linq.XDocument reqXml, Evribex.Server.Services.EasDeviceRecord device, Evribex.Server.Services.EasDeviceRegistry registry, System.Threading.CancellationToken ct)
		{
			System.Xml.Linq.XNamespace ns = Evribex.Protocols.ActiveSync.EasWbxmlCodec.NsProvision;
			// The device state decides whether the directive wipes only the account or the whole
			// device.
			bool isAccountOnly = Evribex.Server.Services.EasDeviceStates.IsAccountOnly(device.State);
			string wipeKind = (isAccountOnly ? "AccountOnlyRemoteWipe" : "RemoteWipe");
			System.Xml.Linq.XElement inner = ((System.Xml.Linq.XContainer)reqXml).Descendants().FirstOrDefault(e => e.Name.LocalName == "RemoteWipe");
			// Reads the Status child of RemoteWipe, trimmed, as the device's report on the wipe.
			string stat = (((object)inner != null) ? ((System.Xml.Linq.XContainer)inner).Elements().FirstOrDefault(e => e.Name.LocalName == "Status")?.Value?.Trim() : null);
			if (!string.IsNullOrEmpty(stat))
			{
				// Only status 1 records the acknowledgement in the registry; any other non-empty
				// status still gets Status 1 but leaves the wipe unacknowledged.
				if (stat == "1")
				{
					await registry.AcknowledgeWipeAsync(user.Id, device.DeviceId, ct);
				}
				return new System.Xml.Linq.XDocument(new object[1]
				{
					new System.Xml.Linq.XElement(ns + "Provision", (object)new System.Xml.Linq.XElement(ns + "Status", (object)1))
				});
			}
			// With no status reported, the directive is sent as an empty RemoteWipe or
			// AccountOnlyRemoteWipe element beside Status 1.
			return new System.Xml.Linq.XDocument(new object[1]
			{
				new System.Xml.Linq.XElement(ns + "Provision", new object[2]
				{
					new System.Xml.Linq.XElement(ns + "Status", (object)1),
					new System.Xml.Linq.XElement(ns + wipeKind)
				})
			});
		}
	}
}
