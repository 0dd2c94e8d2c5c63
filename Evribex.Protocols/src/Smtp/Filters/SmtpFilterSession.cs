/*
 * Runs an ordered chain of milters and HTTP hooks against one SMTP connection and turns their
 * answers into one verdict per protocol stage. Each envelope stage walks the entries in order
 * through RunStageAsync, which returns at the first Reject, TempFail or Discard. A Discard at MAIL
 * FROM or RCPT TO only sets a flag that makes DataAsync discard the message without calling any
 * filter. DataAsync passes the message bytes, recipient list and sender through each filter and
 * applies that filter's edits before the next one runs. Milter clients are opened only in
 * ConnectAsync, so it must run first. A failed entry keeps a stored verdict that later stages
 * reuse.
 */
using System.Diagnostics;
using Evribex.Core.Events;
using Microsoft.Extensions.Logging;

namespace Evribex.Protocols.Smtp.Filters;

/// <summary>
/// Per-connection chain of SMTP filters (milters and MTA hooks, ordered by <c>Order</c> then type), driven by the SMTP server at each SMTPd protocol
/// stage. Any rejection is terminal; <c>discard</c> takes effect on the completed message; <c>quarantine</c> is
/// remembered and applied after the whole chain has run; failures follow each entry's <c>DefaultAction</c>.
/// The session aborts upstream milter transactions on reset.
/// </summary>
public sealed class SmtpFilterSession : IAsyncDisposable
{
	private readonly SmtpFilterPipeline _pipeline;
	private readonly List<Entry> _entries;
	/// <summary>
	/// Per-transaction state: cleared by MailFromAsync, ResetAsync and the end of DataAsync.
	/// </summary>
	private bool _discard;
	/// <summary>
	/// First quarantine reason wins, because both writers use ??=.
	/// </summary>
	private string? _quarantine;

	internal SmtpFilterSession(SmtpFilterPipeline pipeline, SmtpFilterContext ctx, List<MilterConfig> milters,
		List<MtaHookConfig> hooks)
	{
		_pipeline = pipeline;
		Context = ctx;
		// With equal Order, the ordinal tie-break on Type puts "hook" entries before "milter"
		// entries.
		_entries = milters.Select(m => new Entry { Milter = m })
			.Concat(hooks.Select(h => new Entry { Hook = h }))
			.OrderBy(e => e.Order)
			.ThenBy(e => e.Type, StringComparer.Ordinal).ToList();
	}

	public SmtpFilterContext Context { get; }

	public Task<SmtpFilterVerdict> ConnectAsync(CancellationToken ct) =>
		RunStageAsync(SmtpFilterStage.Connect, null, ct);

	public Task<SmtpFilterVerdict> EhloAsync(string helo, CancellationToken ct)
	{
		Context.Helo = helo;
		return RunStageAsync(SmtpFilterStage.Ehlo, null, ct);
	}

	public Task<SmtpFilterVerdict> MailFromAsync(string from, IReadOnlyDictionary<string, string>? parameters,
		CancellationToken ct)
	{
		// "<a@b>" becomes "a@b"; both "<>" and empty become the empty null sender.
		Context.MailFrom = string.IsNullOrEmpty(from) || from == "<>" ? string.Empty : from.Trim('<', '>');
		Context.MailParameters = parameters;
		Context.Recipients.Clear();
		// New 12-character upper-case hex id, taken from a fresh GUID for each transaction.
		Context.QueueId = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
		_discard = false;
		_quarantine = null;
		return RunStageAsync(SmtpFilterStage.MailFrom, null, ct);
	}

	public async Task<SmtpFilterVerdict> RcptToAsync(string rcpt, CancellationToken ct)
	{
		var verdict = await RunStageAsync(SmtpFilterStage.RcptTo, rcpt, ct).ConfigureAwait(false);
		// Discard and Quarantine verdicts still record the recipient; only Reject and TempFail
		// drop it.
		if (verdict.Action is not (SmtpFilterAction.Reject or SmtpFilterAction.TempFail))
			Context.Recipients.Add(rcpt);
		return verdict;
	}

	public async Task ResetAsync(CancellationToken ct)
	{
		Context.Recipients.Clear();
		_discard = false;
		_quarantine = null;
		foreach (var entry in _entries)
		{
			// Hooks never have a Client, and a failed milter has had its Client cleared by Fail.
			if (entry.Client is null || entry.Disabled) continue;
			try
			{
				await entry.Client.AbortAsync(ct).ConfigureAwait(false);
			}
			catch (MilterException e)
			{
				Fail(entry, e.Message);
			}
		}
	}

	public async Task<SmtpDataFilterResult> DataAsync(byte[] message, IReadOnlyList<string> recipients,
		CancellationToken ct)
	{
		// Copied so that recipient edits do not change the caller's list.
		var rcpts = recipients.ToList();
		var from = Context.MailFrom;
		var current = message;
		var final = SmtpFilterVerdict.Continue;
		// An envelope-stage discard skips every filter and is reported with source "envelope".
		if (_discard)
		{
			final = new SmtpFilterVerdict(SmtpFilterAction.Discard, null, null, null, false, "envelope", null);
		}
		else
		{
			foreach (var entry in _entries)
			{
				if (!Usable(entry)) continue;
				// A failure stored in an earlier stage ends the chain if terminal; otherwise the
				// entry is just skipped.
				if (entry.Failure is { } fixedFailure)
				{
					if (fixedFailure.IsTerminal) { final = fixedFailure; break; }
					continue;
				}
				var sw = Stopwatch.StartNew();
				var edits = new SmtpMessageEdits();
				var failedNow = false;
				SmtpFilterVerdict verdict;
				try
				{
					if (entry.Milter is not null)
					{
						if (entry.Client is null) continue;
						// Refilled before each filter, because earlier filters' edits may have
						// changed the recipients.
						Context.Recipients.Clear();
						Context.Recipients.AddRange(rcpts);
						verdict = await entry.Client
							.MessageAsync(Context, current, edits, ct).ConfigureAwait(false);
					}
					else if (entry.Hook!.HandlesStage(SmtpFilterStage.Data))
					{
						Context.Recipients.Clear();
						Context.Recipients.AddRange(rcpts);
						// Hooks see the sender as changed by any earlier ChangeFrom edit.
						Context.MailFrom = from;
						(verdict, edits, var detail) = await new MtaHookClient(_pipeline.Http())
							.CallAsync(entry.Hook, SmtpFilterStage.Data, Context, null, current, ct).ConfigureAwait(false);
						failedNow = IsTransportFailure(detail);
					}
					else continue;
				}
				catch (MilterException e)
				{
					verdict = Fail(entry, e.Message);
					failedNow = true;
				}
				SmtpFilterMetrics.Record(entry.Type, verdict.Action, sw.ElapsedMilliseconds, failedNow);
				// Edits from a rejecting, temp-failing or discarding filter are dropped; a
				// quarantining filter's edits still apply.
				if (edits.HasChanges && verdict.Action is not (SmtpFilterAction.Reject
					    or SmtpFilterAction.TempFail or SmtpFilterAction.Discard))
				{
					current = SmtpMessageEditor.Apply(current, edits);
					foreach (var d in edits.DeleteRecipients)
						rcpts.RemoveAll(r => r.Equals(d, StringComparison.OrdinalIgnoreCase));
					foreach (var a in edits.AddRecipients)
						if (!rcpts.Contains(a, StringComparer.OrdinalIgnoreCase)) rcpts.Add(a);
					if (edits.ChangeFrom is not null) from = edits.ChangeFrom;
				}
				if (verdict.Action == SmtpFilterAction.Quarantine)
				{
					// Quarantine does not stop the chain; later filters still run and may reject.
					_quarantine ??= verdict.QuarantineReason ?? entry.Name;
					continue;
				}
				if (verdict.IsTerminal)
				{
					final = verdict with { Source = verdict.Source ?? entry.Name };
					break;
				}
			}
		}

		if (final.IsTerminal) Publish(SmtpFilterStage.Data, final);
		else if (_quarantine is not null)
			Publish(SmtpFilterStage.Data,
				new SmtpFilterVerdict(SmtpFilterAction.Quarantine, null, null, null, false, null, _quarantine));
		// If edits removed every recipient, e.g. one recipient deleted by DeleteRecipients, the
		// message is discarded with source "filters".
		if (rcpts.Count == 0 && !final.IsTerminal)
			final = new SmtpFilterVerdict(SmtpFilterAction.Discard, null, null, null, false, "filters", null);
		var result = new SmtpDataFilterResult(final, current, rcpts, from, _quarantine is not null, _quarantine);
		// Clears transaction state so the next MAIL FROM on this connection starts fresh.
		Context.Recipients.Clear();
		_discard = false;
		_quarantine = null;
		return result;
	}

	/// <summary>
	/// Classifies the hook client's detail string so that metrics can count transport failures
	/// apart from filter verdicts.
	/// </summary>
	private static bool IsTransportFailure(string detail) =>
		detail.StartsWith("HTTP ", StringComparison.Ordinal) || detail == "timeout"
		                                                     || detail == "invalid URL" ||
		                                                     detail.Contains("Exception", StringComparison.Ordinal);

	private bool Usable(Entry e)
	{
		if (e.Disabled) return false;
		return e.Applies(Context.IsSubmission);
	}

	private SmtpFilterVerdict Fail(Entry e, string why)
	{
		// An entry holds either a milter or a hook config, so exactly one of these supplies the
		// default action.
		var defaultAction = e.Milter?.DefaultAction ?? e.Hook?.DefaultAction;
		var fail = FilterDefaults.OnFailure(defaultAction, e.Name, why);
		e.Failure = fail;
		if (e.Client is not null)
		{
			// The client is disposed without waiting, and cleared so no later stage talks to it.
			_ = e.Client.DisposeAsync().AsTask();
			e.Client = null;
		}
		_pipeline.Logger?.LogWarning("SMTP filter {Name} failed ({Why}); default action {Action}.", e.Name, why, fail.Action);
		// An Accept default disables the entry outright; any other default stays in Failure and is
		// replayed at later stages.
		if (fail.Action == SmtpFilterAction.Accept) e.Disabled = true;
		return fail;
	}

	private async Task<SmtpFilterVerdict> RunStageAsync(SmtpFilterStage stage, string? rcpt, CancellationToken ct)
	{
		foreach (var entry in _entries)
		{
			// At Connect, milters that do not apply to this kind of connection are disabled for
			// good, so no client is opened for them.
			if (stage == SmtpFilterStage.Connect && entry.Milter is not null && !entry.Applies(Context.IsSubmission))
			{
				entry.Disabled = true; continue;
			}
			if (!Usable(entry)) continue;
			if (entry.Failure is { } fixedFailure)
			{
				if (fixedFailure.IsTerminal) return Publish(stage, fixedFailure);
				continue;
			}
			var sw = Stopwatch.StartNew();
			var failedNow = false;
			SmtpFilterVerdict verdict;
			try
			{
				if (entry.Milter is not null)
				{
					if (stage == SmtpFilterStage.Connect)
					{
						// The only place a milter client is created; an open failure throws into
						// the catch below and goes through Fail.
						entry.Client = new MilterClient(entry.Milter);
						await entry.Client.OpenAsync(ct).ConfigureAwait(false);
					}
					if (entry.Client is null) continue;
					verdict = stage switch
					{
						SmtpFilterStage.Connect => await entry.Client.ConnectAsync(Context, ct).ConfigureAwait(false),
						SmtpFilterStage.Ehlo => await entry.Client.HeloAsync(Context, ct).ConfigureAwait(false),
						SmtpFilterStage.MailFrom => await entry.Client.MailAsync(Context, ct).ConfigureAwait(false),
						SmtpFilterStage.RcptTo => await entry.Client.RcptAsync(rcpt!, ct).ConfigureAwait(false),
						_ => SmtpFilterVerdict.Continue
					};
				}
				else
				{
					if (!entry.Hook!.HandlesStage(stage)) continue;
					(verdict, _, var detail) = await new MtaHookClient(_pipeline.Http())
						.CallAsync(entry.Hook, stage, Context, rcpt, null, ct).ConfigureAwait(false);
					failedNow = IsTransportFailure(detail);
				}
			}
			catch (MilterException e)
			{
				verdict = Fail(entry, e.Message);
				failedNow = true;
			}
			SmtpFilterMetrics.Record(entry.Type, verdict.Action, sw.ElapsedMilliseconds, failedNow);
			switch (verdict.Action)
			{
				// At envelope stages a discard is deferred to DataAsync; at Connect or Ehlo it
				// falls through to the terminal case.
				case SmtpFilterAction.Discard when stage is SmtpFilterStage.MailFrom or SmtpFilterStage.RcptTo:
					_discard = true;
					break;
				case SmtpFilterAction.Quarantine:
					_quarantine ??= verdict.QuarantineReason ?? entry.Name;
					break;
				case SmtpFilterAction.Reject or SmtpFilterAction.TempFail or SmtpFilterAction.Discard:
					// The first terminal verdict ends the stage, with Source defaulting to the
					// entry name.
					return Publish(stage, verdict with { Source = verdict.Source ?? entry.Name });
			}
		}
		return SmtpFilterVerdict.Continue;
	}

	private SmtpFilterVerdict Publish(SmtpFilterStage stage, SmtpFilterVerdict v)
	{
		try
		{
			var detail = v.Action == SmtpFilterAction.Quarantine ? $"quarantine ({v.QuarantineReason})"
				: v.Action == SmtpFilterAction.Discard ? "discard" : v.ReplyLine(stage);
			// Publishing errors are swallowed so an event-bus problem cannot change the returned
			// verdict.
			_pipeline.EventBus?.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "SmtpFilter",
				$"{MtaHookClient.StageName(stage)} {Context.RemoteIp} from=<{Context.MailFrom}> {v.Source ?? "filter"}: {detail}"));
		}
		catch { }
		return v;
	}

	public async ValueTask DisposeAsync()
	{
		// Each client is disposed separately, so one failing dispose does not stop the others.
		foreach (var entry in _entries)
			if (entry.Client is not null)
			{
				try
				{
					await entry.Client.DisposeAsync().ConfigureAwait(false);
				}
				catch { }
				entry.Client = null;
			}
	}

	private sealed class Entry
	{
		public MilterConfig? Milter;
		public MtaHookConfig? Hook;
		public MilterClient? Client;
		public bool Disabled;
		public SmtpFilterVerdict? Failure;
		/// <summary>
		/// Exactly one of Milter or Hook is set, so these members fall back to Hook when Milter is
		/// null.
		/// </summary>
		public int Order => Milter?.Order ?? Hook!.Order;
		public string Name => Milter?.Name ?? Hook!.Name;
		public string Type => Milter is not null ? "milter" : "hook";
		public bool Applies(bool submission) => Milter is { } m
			? submission ? m.ApplySubmission : m.ApplyInbound
			: submission ? Hook!.ApplySubmission : Hook!.ApplyInbound;
	}
}
