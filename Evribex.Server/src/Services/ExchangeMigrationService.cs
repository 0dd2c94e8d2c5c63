namespace Evribex.Server.Services;

/// <summary>Migration parameters for a single Exchange server.</summary>
/// <param name="Connection">The Exchange server to read from.</param>
/// <param name="Mailboxes">The mailboxes to migrate, with optional explicit targets.</param>
/// <param name="IncludeMail">Migrate e-mail messages.</param>
/// <param name="IncludeCalendar">Migrate calendar items.</param>
/// <param name="IncludeContacts">Migrate contacts.</param>
/// <param name="IncludeNotes">Migrate notes.</param>
/// <param name="IncludeTasks">Migrate tasks.</param>
/// <param name="CreateMissingDomains">Create AXCHANGE domains that do not exist.</param>
/// <param name="CreateMissingAccounts">Create AXCHANGE accounts that do not exist.</param>
public sealed record ExchangeMigrationRequestDto(
		ExchangeConnectionDto Connection,
		IReadOnlyList<ExchangeMigrationMailboxDto> Mailboxes,
		bool IncludeMail = true,
		bool IncludeCalendar = true,
		bool IncludeContacts = true,
		bool IncludeNotes = true,
		bool IncludeTasks = true,
		bool CreateMissingDomains = true,
		bool CreateMissingAccounts = true);

/// <summary>
/// Progress reported for one mailbox while a migration job runs.
/// </summary>
public sealed class ExchangeMailboxProgress
{
		/// <summary>The AXCHANGE address being migrated, e.g. `user@example.com`.</summary>
		public required string Address { get; init; }

		/// <summary>The Exchange mailbox's display name.</summary>
		public string DisplayName { get; set; } = string.Empty;

		/// <summary>`pending`, `running`, `done`, or `failed`.</summary>
		public string State { get; set; } = "pending";

		/// <summary>Whether the account was created by the migration.</summary>
		public bool AccountCreated { get; set; }

		/// <summary>The generated password, only if `AccountCreated` is true.</summary>
		public string? InitialPassword { get; set; }

		/// <summary>Aliases added for this mailbox, in order.</summary>
		public List<string> AliasesAdded { get; } = [];

		/// <summary>Errors recorded for this mailbox.</summary>
		public List<string> Errors { get; } = [];

		/// <summary>Records an error entry — capped at 100 per mailbox.</summary>
		/// <param name="text">The full error text.</param>
		internal void Error(string text)
		{
				// Callers may report errors for the same mailbox concurrently, and List<T> is not
				// thread-safe, so the count check and the add must happen together under one lock.
				// Otherwise two callers could both pass the cap test.
				lock (this.Errors)
				{
						// The first 100 errors are kept word for word, in the order they arrive.
						if (this.Errors.Count < 100)
						{
								this.Errors.Add(text);
						}
						else if (this.Errors.Count == 100)
						{
								// This branch runs only once, when the 100th real error has just
								// been stored. Adding the marker makes the count 101, so neither
								// branch matches after that and later errors are dropped. The list
								// therefore never holds more than 101 entries: 100 errors plus
								// this line.
								this.Errors.Add("... further errors suppressed");
						}
				}
		}

		/// <summary>The folder currently being migrated, or empty between folders.</summary>
		public string CurrentFolder { get; set; } = string.Empty;

		/// <summary>Folders AXCHANGE had to create for this mailbox.</summary>
		public int FoldersCreated { get; set; }

		/// <summary>Mail messages copied.</summary>
		public int MailImported { get; set; }

		/// <summary>Mail messages skipped.</summary>
		public int MailSkipped { get; set; }

		/// <summary>Mail message bytes copied.</summary>
		public long Bytes { get; set; }

		/// <summary>Calendar entries copied.</summary>
		public int Calendar { get; set; }

		/// <summary>Contacts copied.</summary>
		public int Contacts { get; set; }

		/// <summary>Notes copied.</summary>
		public int Notes { get; set; }

		/// <summary>Tasks copied.</summary>
		public int Tasks { get; set; }

		/// <summary>Stamped when this mailbox's own task begins.</summary>
		public DateTimeOffset? StartedUtc { get; set; }

		/// <summary>Stamped when this mailbox's own task ends.</summary>
		public DateTimeOffset? FinishedUtc { get; set; }
}

/// <summary>A background Exchange-mailbox-migration job.</summary>
public sealed class ExchangeMigrationJob
{
		/// <summary>This job's ID.</summary>
		public Guid Id { get; } = Guid.NewGuid();

		/// <summary>When this job started.</summary>
		public DateTimeOffset StartedUtc { get; } = DateTimeOffset.UtcNow;

		/// <summary>`running`, `succeeded`, `failed`, or `cancelled`.</summary>
		public string State { get; set; } = "running";

		/// <summary>When the last of this job's mailboxes finished, or null while still running.</summary>
		public DateTimeOffset? FinishedUtc { get; set; }

		/// <summary>The job-level failure message, when `State` is `failed`.</summary>
		public string? Error { get; set; }

		/// <summary>The Exchange server being migrated from.</summary>
		public required string Source { get; init; }

		/// <summary>The account name that started this job.</summary>
		public required string StartedBy { get; init; }

		/// <summary>One entry per mailbox the request asked for, in request order.</summary>
		public required List<ExchangeMailboxProgress> Mailboxes { get; init; }

		/// <summary>Cancels every mailbox worker of this job.</summary>
		internal CancellationTokenSource Cts { get; } = new();
}
