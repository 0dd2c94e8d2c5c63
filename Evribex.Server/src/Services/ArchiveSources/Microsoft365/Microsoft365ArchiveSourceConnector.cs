/*
 * Sends HTTPS requests to the Microsoft Graph root for one archive source, with token refresh and
 * an optional per-mailbox request limit. OpenAsync resolves the authority and Graph root from the
 * configured cloud, gets a first token and builds the session. JSON calls go through
 * SendExpectingJsonAsync, which adds a timeout and parses the body, and stream reads go through
 * OpenStreamAsync. Both rely on SendAsync, which rejects foreign URLs, applies the rate window,
 * retries once after a 401, and turns throttling or other failures into GraphThrottledException or
 * GraphRequestException. The token, RequestsUsed and MailboxKey are mutable state shared by every
 * call on one session.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.ArchiveSources.Microsoft365;

/// <summary>An HTTPS session against Microsoft Graph with token refresh and per-mailbox rate limiting.</summary>
public sealed class GraphSession {
	private readonly IHttpClientFactory httpFactory;
	private readonly GraphTokenProvider tokens;
	private readonly GraphMailboxRateWindow window;
	private readonly Microsoft365ArchiveConnectorOptions options;
	private readonly ArchiveSourceContext ctx;
	private readonly Microsoft365ArchiveSettings settings;
	/// <summary>
	/// Kept so that SendAsync can ask the provider for a new token against the same authority after
	/// a 401.
	/// </summary>
	private readonly Uri authorityHost;
	/// <summary>
	/// Replaced by SendAsync after a 401, so Roles and later requests see the refreshed token.
	/// </summary>
	private GraphAccessToken token;

	/// <summary>The Graph root in effect.</summary>
	public Uri GraphBaseUrl { get; }

	/// <summary>Requests sent so far in this session.</summary>
	public int RequestsUsed { get; private set; }

	/// <summary>The roles of the token in use.</summary>
	public IReadOnlyList<string> Roles => token.Roles;

	/// <summary>The mailbox whose rate window limits requests; null for none.</summary>
	public string? MailboxKey { get; set; }

	/// <summary>
	/// Private, so a session can only come from OpenAsync and always starts with a token.
	/// </summary>
	private GraphSession(IHttpClientFactory httpFactory, GraphTokenProvider tokens,
		GraphMailboxRateWindow window, Microsoft365ArchiveConnectorOptions options,
		ArchiveSourceContext ctx, Microsoft365ArchiveSettings settings,
		Uri authorityHost, Uri graphBaseUrl, GraphAccessToken token) {
		this.httpFactory = httpFactory;
		this.tokens = tokens;
		this.window = window;
		this.options = options;
		this.ctx = ctx;
		this.settings = settings;
		this.authorityHost = authorityHost;
		GraphBaseUrl = graphBaseUrl;
		this.token = token;
	}

	public static async Task<GraphSession> OpenAsync(
		IHttpClientFactory httpFactory, GraphTokenProvider tokens, GraphMailboxRateWindow window,
		Microsoft365ArchiveConnectorOptions options, ArchiveSourceContext ctx,
		Microsoft365ArchiveSettings settings, CancellationToken ct) {
		(Uri authority, Uri graph) = options.Resolve(settings.Cloud);
		// A refresh is not forced here; only the 401 path in SendAsync forces one.
		GraphAccessToken token = await tokens.GetTokenAsync(
			ctx, settings, authority, graph, forceRefresh: false, ct).ConfigureAwait(false);

		return new GraphSession(httpFactory, tokens, window, options, ctx, settings, authority, graph, token);
	}

	/// <summary>An absolute URL for a path below the Graph root.</summary>
	public string Url(string relative) =>
		GraphBaseUrl.AbsoluteUri.TrimEnd('/') + "/" + relative.TrimStart('/');

	/// <summary>Whether an absolute URL lies below the Graph root.</summary>
	public bool IsGraphUrl(string url) =>
		Uri.TryCreate(url, UriKind.Absolute, out Uri? test)
			&& string.Equals(test.GetLeftPart(UriPartial.Authority),
					GraphBaseUrl.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
			&& test.AbsolutePath.StartsWith(GraphBaseUrl.AbsolutePath.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);

	/// <summary>A GET returning the parsed JSON body.</summary>
	public async Task<JsonNode> GetJsonAsync(
		string url, IReadOnlyList<KeyValuePair<string, string>>? headers,
		CancellationToken ct) =>
		await SendExpectingJsonAsync(HttpMethod.Get, url, null, headers, ct).ConfigureAwait(false);

	/// <summary>A request with an optional JSON body, returning the parsed JSON body.</summary>
	public async Task<JsonNode> SendJsonAsync(
		HttpMethod method, string url, JsonNode? body,
		IReadOnlyList<KeyValuePair<string, string>>? headers, CancellationToken ct) {
		// The body is serialized once, and the factory builds new content for each attempt,
		// because the request, and with it its content, is disposed after each send and a 401
		// retry needs a fresh copy.
		string? rawJson = body?.ToJsonString();

		return await SendExpectingJsonAsync(method, url,
			rawJson == null ? null : () => new StringContent(rawJson, Encoding.UTF8, "application/json"),
			headers, ct).ConfigureAwait(false);
	}

	/// <summary>A POST with a plain-text body, returning the parsed JSON body.</summary>
	public async Task<JsonNode> PostTextReturnJsonAsync(
		string url, string plainTextBody, IReadOnlyList<KeyValuePair<string, string>>? headers,
		CancellationToken ct) =>
		await SendExpectingJsonAsync(HttpMethod.Post, url,
			() => new StringContent(plainTextBody, Encoding.ASCII, "text/plain"), headers, ct).ConfigureAwait(false);

	/// <summary>
	/// A linked source adds the per-request timeout to the caller's token. A timeout is told apart
	/// from caller cancellation by checking ct, and is reported as a 504 throttle with the default
	/// unavailable delay.
	/// </summary>
	private async Task<JsonNode> SendExpectingJsonAsync(
		HttpMethod method, string url, Func<HttpContent?>? contentFactory,
		IReadOnlyList<KeyValuePair<string, string>>? headers, CancellationToken ct) {
		using CancellationTokenSource cts =
			CancellationTokenSource.CreateLinkedTokenSource(ct);

		cts.CancelAfter(options.RequestTimeout);

		HttpResponseMessage sent;

		try {
			sent = await SendAsync(method, url, contentFactory, headers,
				HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
		} catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
			throw new GraphThrottledException(options.DefaultUnavailableRetryAfter, 504);
		}

		using HttpResponseMessage resp = sent;

		// A 204 has no body to parse, so callers get an empty object rather than an error.
		if (resp.StatusCode == HttpStatusCode.NoContent)
			return new JsonObject();

		try {
			await using Stream s = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
			JsonNode? node = await JsonNode.ParseAsync(s, cancellationToken: cts.Token).ConfigureAwait(false);

			// A body that is the JSON literal null also becomes an empty object.
			return node ?? new JsonObject();
		} catch (JsonException) {
			// The status is kept, so a success response with malformed JSON still reports its
			// status code.
			throw new GraphRequestException((int)resp.StatusCode, "invalidJson");
		} catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
			throw new GraphThrottledException(options.DefaultUnavailableRetryAfter, 504);
		}
	}

	/// <summary>A content read returning a stream and holding its response until disposal.</summary>
	public async Task<Stream> OpenStreamAsync(string url, IReadOnlyList<KeyValuePair<string, string>>? headers,
		CancellationToken ct) {
		// Headers-only completion avoids buffering large bodies. Unlike the JSON path, no
		// per-request timeout is added here.
		HttpResponseMessage resp = await SendAsync(HttpMethod.Get, url, null, headers,
			HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

		try {
			Stream s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);

			// The response is handed to the wrapper and lives until the caller disposes the
			// returned stream.
			return new ResponseStream(s, resp);
		} catch {
			// The response is disposed here only when the wrapper could not be built.
			resp.Dispose();

			throw;
		}
	}

	/// <summary>Sends a request below the Graph root, refreshing the token once on 401 and mapping throttling and errors.</summary>
	private async Task<HttpResponseMessage> SendAsync(
		HttpMethod method, string url, Func<HttpContent?>? contentFactory,
		IReadOnlyList<KeyValuePair<string, string>>? headers, HttpCompletionOption completion,
		CancellationToken ct) {
		if (!IsGraphUrl(url))
			throw new GraphRequestException(0, "foreignHost");

		int attempt = 0;

		while (true) {
			ct.ThrowIfCancellationRequested();

			// The window is checked before every attempt, the 401 retry included. Max keeps the
			// limit at least 1 when the option is zero or negative. A non-null wait becomes a 429
			// throttle without sending.
			if (MailboxKey is { } held)
				if (window.TryAcquire(held,
						Math.Max(1, options.MailboxRequestsPer10Minutes), ctx.Clock.GetUtcNow())
						is { } wait)
					throw new GraphThrottledException(wait, 429);

			HttpClient client;
			HttpResponseMessage response;

			// Only attempts that pass the rate window are counted, and a 401 retry counts as a
			// second request.
			RequestsUsed++;

			using HttpRequestMessage req = new(method, url) {
				Content = contentFactory?.Invoke(),
			};

			// The token is read on each attempt, so the retry carries the refreshed value.
			req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);

			if (headers != null)
				foreach (KeyValuePair<string, string> header in headers)
					req.Headers.TryAddWithoutValidation(header.Key, header.Value);

			client = httpFactory.CreateClient("evribex-archive-m365");
			response = await client.SendAsync(req, completion, ct).ConfigureAwait(false);

			// A successful response is returned undisposed and the caller owns it.
			if (response.IsSuccessStatusCode)
				return response;

			// A failed response is disposed on every path, including the retry via continue.
			using (response) {
				int status = (int)response.StatusCode;

				// Only the first 401 triggers a refresh. A second 401 falls through to
				// GraphRequestException with status 401.
				if (status == 401 && attempt == 0) {
					// The rejected value is invalidated before a forced refresh, so the provider
					// does not hand it back.
					tokens.Invalidate(token.Value);
					token = await tokens.GetTokenAsync(ctx, settings, authorityHost, GraphBaseUrl, forceRefresh: true, ct)
						.ConfigureAwait(false);
					attempt++;

					continue;
				}

				// The delay comes from the Retry-After header when present, otherwise from the
				// option matching the status.
				if (status is 429 or 503 or 504) {
					TimeSpan def = status == 429 ? options.DefaultThrottleRetryAfter :
						options.DefaultUnavailableRetryAfter;
					TimeSpan? retryAfter = ParseRetryAfter(response.Headers.RetryAfter, ctx.Clock.GetUtcNow());

					throw new GraphThrottledException(retryAfter ?? def, status);
				}

				// The Graph error code is read from error.code in the body and stays null when the
				// body is missing or cannot be read.
				string? code = null;

				try {
					string raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

					// Empty bodies and bodies of 65,536 characters or more are not parsed.
					if (raw.Length > 0 && raw.Length < 65_536)
						code = JsonNode.Parse(raw)?["error"]?["code"]?.GetValue<string>();
				} catch (Exception exception) when (exception is JsonException or InvalidOperationException or HttpRequestException) { }

				throw new GraphRequestException(status, code);
			}
		}
	}

	/// <summary>Retry-After in integer seconds or an HTTP-date, clamped to [1s, 1h].</summary>
	internal static TimeSpan? ParseRetryAfter(RetryConditionHeaderValue? value, DateTimeOffset now) {
		// A delta is preferred over a date. For example, a date 90 s after now gives 90 s, a past
		// date gives a negative span that is raised to 1 s, and a delta of 7200 s is cut to 1 h.
		TimeSpan? delta = value?.Delta ?? value?.Date - now;

		if (delta is null)
			return null;

		if (delta.Value < TimeSpan.FromSeconds(1))
			delta = TimeSpan.FromSeconds(1);

		if (delta.Value > TimeSpan.FromHours(1))
			delta = TimeSpan.FromHours(1);

		return delta;
	}

	/// <summary>The UTC date form used in Graph queries.</summary>
	internal static string FormatGraphDate(DateTimeOffset value) =>
		value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

	/// <summary>A stream that keeps its response alive until the stream is disposed.</summary>
	private sealed class ResponseStream : Stream {
		/// <summary>
		/// The response body being wrapped; every read is passed to it.
		/// </summary>
		private Stream left;

		/// <summary>
		/// The owning response, which is disposed together with the body.
		/// </summary>
		private HttpResponseMessage right;

		public ResponseStream(Stream inner, HttpResponseMessage response) {
			left = inner;
			right = response;
		}

		public override bool CanRead => true;

		public override bool CanSeek => false;

		public override bool CanWrite => false;

		/// <summary>
		/// Length is passed to the inner stream, which may throw for bodies without a known length.
		/// </summary>
		public override long Length => left.Length;

		public override long Position {
			get => left.Position;
			// Setting the position is refused to match CanSeek being false.
			set => throw new NotSupportedException();
		}

		/// <summary>
		/// Nothing is buffered for writing, so Flush has nothing to do.
		/// </summary>
		public override void Flush() { }

		public override int Read(byte[] buffer, int offset, int count) =>
			left.Read(buffer, offset, count);

		public override int Read(Span<byte> buffer) => left.Read(buffer);

		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
			left.ReadAsync(buffer, offset, count, cancellationToken);

		public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
			left.ReadAsync(buffer, cancellationToken);

		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

		public override void SetLength(long value) => throw new NotSupportedException();

		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		/// <summary>
		/// The body is disposed before its response, on both the sync and async paths.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				left.Dispose();
				right.Dispose();
			}

			base.Dispose(disposing);
		}

		public override async ValueTask DisposeAsync() {
			await left.DisposeAsync().ConfigureAwait(false);
			right.Dispose();
			await base.DisposeAsync().ConfigureAwait(false);
		}
	}
}

/// <summary>A Graph access token with its expiry and roles.</summary>
public sealed record GraphAccessToken(string Value, DateTimeOffset ExpiresUtc, IReadOnlyList<string> Roles);
