/*
 * Estimates spam probability with an online logistic FTRL-Proximal model over hashed features.
 * Subject, sender and body are split into unigrams and bigrams, sender address and domain are
 * added, and everything is hashed into 2^18 buckets, with bucket 0 as bias. A prediction sums the
 * per-bucket weights derived from the z and n arrays and applies a sigmoid. Train updates z and n
 * under a lock and rewrites the whole model file after each example; the constructor loads that
 * file when a data directory is set. TrainFromUser puts an in-memory daily per-user quota in front
 * of Train.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

using MimeKit;

using System.Buffers.Binary;

namespace Evribex.Security.Spam;

public sealed partial class OnlineFtrlSpamClassifier
{
    /// <summary>
    /// Stored model files hold indices hashed into this range, so changing the size makes a saved
    /// model meaningless.
    /// </summary>
    private const int FeatureSpaceSize = 262_144; // 2^18
    private const int FeatureSpaceMask = FeatureSpaceSize - 1;
    /// <summary>
    /// Written first in the model file and compared on load; on a mismatch the load is abandoned
    /// and the model stays empty.
    /// </summary>
    private const ulong FileMagic = 3557646147130906702UL;

    // Hyperparameter FTRL-Proximal.
    private const float Alpha = 0.5f;
    private const float Beta = 0.5f;
    /// <summary>
    /// A bucket whose |z| is at or below L1 gets a weight of exactly zero, which keeps most weights
    /// sparse.
    /// </summary>
    private const float L1 = 0.02f;
    /// <summary>
    /// Added to the weight denominator, so every nonzero weight is shrunk toward zero.
    /// </summary>
    private const float L2 = 0.2f;

    private readonly string? _modelPath;

    /// <summary>
    /// z holds accumulated adjusted gradients and n the sums of squared gradients, one slot per
    /// bucket. Both stay null until the first training or a successful load.
    /// </summary>
    private float[]? _z;
    private float[]? _n;

    public int TrainedSpamCount { get; private set; }
    public int TrainedHamCount { get; private set; }

    /// <summary>
    /// Serializes Train and Reset so that array updates, counters and file writes never interleave.
    /// </summary>
    private readonly Lock _trainLock = new();

    // Tages-Quote pro Nutzer für nutzerinitiiertes Training. Im Speicher
    // gehalten, nicht persistiert: ein Prozess-Neustart setzt den Zähler zurück.
    public const int MaxUserTrainingsPerDay = 30;

    /// <summary>
    /// Maps each user to a UTC day number and the number of trainings accepted on that day.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (long Day, int Count)> _userTrainingQuota = new();

    /// <summary>
    /// With no options or an empty DataDirectory, the model path stays null, so the model lives
    /// only in memory and is never saved.
    /// </summary>
    public OnlineFtrlSpamClassifier(
        Microsoft.Extensions.Options.IOptions<Evribex.Storage.StorageOptions>? storage = null)
    {
        var dataDir = storage?.Value.DataDirectory;
        if (!string.IsNullOrEmpty(dataDir))
        {
            _modelPath = Path.Combine(dataDir, "spam-ftrl-model.bin");
            LoadFromDisk();
        }
    }

    /// <summary>
    /// Returns the plain-text body when it has content. Otherwise it strips the HTML body of
    /// script/style/head blocks, comments and tags, then decodes entities. Returns empty when
    /// neither body exists.
    /// </summary>
    public static string ExtractPlainText(MimeMessage msg)
    {
        if (!string.IsNullOrWhiteSpace(msg.TextBody))
            return msg.TextBody;

        var html = msg.HtmlBody;
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        // Größenbegrenzung des HTML-Teils; bei Regex-Timeout greift der einfache Tag-Strip.
        if (html.Length > 250_000)
            html = html[..250_000];

        string? text;
        try
        {
            text = ScriptStyleRegex().Replace(html, " ");
            text = HtmlCommentRegex().Replace(text, " ");
            text = HtmlTagRegex().Replace(text, " ");
            text = System.Net.WebUtility.HtmlDecode(text);
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout in any one of the three regexes sends the whole cleanup to the fast
            // stripper, working on the already truncated HTML.
            text = Evribex.Storage.Indexing.SmartDocumentExtractor.StripHtmlFast(html);
        }

        // Collapses every whitespace run to a single space.
        return WhitespaceRegex().Replace(text, " ").Trim();
    }

    /// <summary>
    /// Returns a neutral 0.5 while no model has been trained or loaded.
    /// </summary>
    public double PredictSpamProbability(string subject, string from, string bodyText)
    {
        // Each array is read once into a local, so a concurrent Reset that nulls the fields cannot
        // break the loop below.
        var z = Volatile.Read(ref _z);
        var n = Volatile.Read(ref _n);
        if (z is null || n is null)
            return 0.5;

        var buckets = ExtractFeatureBuckets(subject, from, bodyText);
        if (buckets.Count == 0)
            return 0.5;

        // With 12 ham and 30 spam, 30 > 24, so the bias is skipped. With 15 ham, 30 ≤ 30, so it is
        // used.
        var useBiasBucket = TrainedHamCount >= 10 && TrainedSpamCount <= TrainedHamCount * 2;

        double score = 0.0;
        foreach (var i in buckets)
        {
            if (i == 0 && !useBiasBucket)
                continue; // Bias nur, wenn Ham in nennenswerter Zahl vorhanden ist

            score += ComputeWeight(z, n, i);
        }

        // Clamping keeps Math.Exp in range; at ±20 the result is within about 2e-9 of 0 or 1.
        var clamped = Math.Clamp(score, -20.0, 20.0);
        return 1.0 / (1.0 + Math.Exp(-clamped));
    }

    /// <summary>
    /// Returns false only when the user's daily quota is used up. Guid.Empty skips the quota
    /// entirely.
    /// </summary>
    public bool TrainFromUser(Guid userId, string subject, string from, string bodyText, bool isSpam)
    {
        if (userId != Guid.Empty)
        {
            var now = DateTimeOffset.UtcNow;
            // Whole days since DateTime.MinValue in UTC, so quotas reset at UTC midnight.
            var day = now.UtcDateTime.Date.Ticks / TimeSpan.TicksPerDay;
            var allowed = false;

            // Under contention a delegate may run more than once; allowed keeps the value from its
            // last run.
            _userTrainingQuota.AddOrUpdate(
                userId,
                _ => { allowed = true; return (day, 1); },
                (_, prev) =>
                {
                    if (prev.Day != day)
                    {
                        allowed = true;
                        return (day, 1);
                    }
                    // A stored count of 29 is allowed and becomes 30. At 30 the call is denied and
                    // the entry stays unchanged, so a user gets at most 30 trainings per UTC day.
                    allowed = prev.Count < MaxUserTrainingsPerDay;
                    return allowed ? (day, prev.Count + 1) : prev;
                });

            if (!allowed)
                return false;

            // Veraltete Tageszähler entfernen, sobald die Tabelle zu groß wird.
            if (_userTrainingQuota.Count > 50000)
            {
                // This sweep keeps only today's entries. It runs only after an allowed call, and
                // only once more than 50,000 users are tracked.
                foreach (var kvp in _userTrainingQuota)
                    if (kvp.Value.Day != day)
                        _userTrainingQuota.TryRemove(kvp.Key, out _);
            }
        }

        Train(subject, from, bodyText, isSpam);
        return true;
    }

    /// <summary>
    /// Performs one FTRL step on a single example labelled 1 for spam and 0 for ham, with no quota
    /// check.
    /// </summary>
    public void Train(string subject, string from, string bodyText, bool isSpam)
    {
        var buckets = ExtractFeatureBuckets(subject, from, bodyText);
        if (buckets.Count == 0)
            return;

        var y = isSpam ? 1.0f : 0.0f;

        using (_trainLock.EnterScope())
        {
            // Arrays are created on first training, so after Reset the next call starts again from
            // zeros.
            _z ??= new float[FeatureSpaceSize];
            _n ??= new float[FeatureSpaceSize];

            // The bias bucket always counts here, unlike in PredictSpamProbability.
            double score = 0.0;
            foreach (var i in buckets)
                score += ComputeWeight(_z, _n, i);

            var p = 1.0 / (1.0 + Math.Exp(-Math.Clamp(score, -20.0, 20.0)));
            // This is the log-loss gradient. With p = 0.8, a spam label gives g = -0.2 and a ham
            // label gives g = 0.8.
            var g = (float)p - y;

            foreach (var i in buckets)
            {
                // Each index in the set is unique, so every bucket is updated once, using the
                // weight from its values before this update.
                var w = ComputeWeight(_z, _n, i);
                var nBefore = _n[i];
                var gSq = g * g;
                // This is the per-bucket learning-rate increment. With n = 0 and g = 0.8, sigma =
                // 0.8 / 0.5 = 1.6.
                var sigma = (MathF.Sqrt(nBefore + gSq) - MathF.Sqrt(nBefore)) / Alpha;
                _z[i] += g - (sigma * w);
                _n[i] = nBefore + gSq;
            }

            if (isSpam)
                TrainedSpamCount++;
            else
                TrainedHamCount++;

            // Saving still holds the lock, so the file matches one consistent state. Each save
            // scans all 2^18 buckets.
            SaveToDiskUnderLock();
        }
    }

    /// <summary>
    /// Gelernten Modellzustand verwerfen und die persistierte Datei löschen.
    /// </summary>
    public void Reset()
    {
        using (_trainLock.EnterScope())
        {
            // Volatile writes let concurrent predictions see null and fall back to 0.5.
            Volatile.Write(ref _z, null);
            Volatile.Write(ref _n, null);
            TrainedSpamCount = 0;
            TrainedHamCount = 0;
            if (_modelPath is null)
                return;
            try
            {
                if (File.Exists(_modelPath))
                    File.Delete(_modelPath);
            }
            catch
            {
                // best-effort, wie die übrige Persistierung
            }
        }
    }

    /// <summary>
    /// File layout: an 8-byte magic value, then three little-endian int32 values (spam count, ham
    /// count, entry count), then entryCount 12-byte records of index, z and n.
    /// </summary>
    private void LoadFromDisk()
    {
        if (_modelPath is null || !File.Exists(_modelPath))
            return;
        try
        {
            var data = File.ReadAllBytes(_modelPath);
            // 20 bytes is the header size, so anything shorter holds no usable model.
            if (data.Length < 20)
                return;
            var span = (ReadOnlySpan<byte>)data;
            if (BinaryPrimitives.ReadUInt64LittleEndian(span[..8]) != FileMagic)
                return;
            var spamCount = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(8, 4));
            var hamCount = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(12, 4));
            var entryCount = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(16, 4));
            // The whole file is rejected on negative counts or on more entries than there are
            // buckets.
            if (entryCount is < 0 or > FeatureSpaceSize || spamCount < 0 || hamCount < 0)
                return;
            // Since entryCount ≤ 262,144, entryCount * 12 ≤ 3,145,728, so the size check cannot
            // overflow.
            if (data.Length < 20 + entryCount * 12)
                return;

            var z = new float[FeatureSpaceSize];
            var n = new float[FeatureSpaceSize];
            var offset = 20;
            for (var i = 0; i < entryCount; i++)
            {
                var idx = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset, 4));
                var zi = BinaryPrimitives.ReadSingleLittleEndian(span.Slice(offset + 4, 4));
                var ni = BinaryPrimitives.ReadSingleLittleEndian(span.Slice(offset + 8, 4));
                offset += 12;
                // A bad record is skipped while the rest still load; for a duplicate index the
                // later record wins.
                if ((uint)idx >= (uint)FeatureSpaceSize || !float.IsFinite(zi) || !float.IsFinite(ni) || ni < 0f)
                    continue;
                z[idx] = zi;
                n[idx] = ni;
            }

            // Fields are assigned only after a full parse, so an exception partway leaves the
            // model empty.
            _z = z;
            _n = n;
            TrainedSpamCount = spamCount;
            TrainedHamCount = hamCount;
        }
        catch
        {
            // korrupten Modellstand ignorieren, mit dem initialen Stand weitermachen
        }
    }

    /// <summary>
    /// Callers must hold _trainLock, because the method reads z, n and the counters directly.
    /// </summary>
    private void SaveToDiskUnderLock()
    {
        if (_modelPath is null || _z is null || _n is null)
            return;
        try
        {
            var dir = Path.GetDirectoryName(_modelPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // A first pass counts buckets where z or n is nonzero, so the buffer is sized exactly.
            var entryCount = 0;
            for (var i = 0; i < FeatureSpaceSize; i++)
                if (_z[i] != 0f || _n[i] != 0f)
                    entryCount++;

            var buf = new byte[20 + entryCount * 12];
            var span = (Span<byte>)buf;
            BinaryPrimitives.WriteUInt64LittleEndian(span[..8], FileMagic);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(8, 4), TrainedSpamCount);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(12, 4), TrainedHamCount);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(16, 4), entryCount);

            var offset = 20;
            for (var i = 0; i < FeatureSpaceSize; i++)
            {
                if (_z[i] == 0f && _n[i] == 0f)
                    continue;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), i);
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), _z[i]);
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), _n[i]);
                offset += 12;
            }

            // atomisches Schreiben per Temp-Datei + Move,
            // damit ein Absturz mid-Write den zuletzt guten Stand nie zerstört
            var tmp = _modelPath + ".tmp";
            File.WriteAllBytes(tmp, buf);
            File.Move(tmp, _modelPath, overwrite: true);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// w = -(z - sign(z)·L1) / ((α + √n) / α + L2). With z = 1.02 and n = 0, w = -1.0 / 1.2 ≈
    /// -0.833.
    /// </summary>
    private static float ComputeWeight(float[] z, float[] n, int i)
    {
        var zi = z[i];
        if (MathF.Abs(zi) <= L1)
            return 0f; // FTRL-Proximal: Gewicht exakt 0 bei |z| <= L1
        var sign = zi < 0 ? -1f : 1f;
        var denom = ((Alpha + MathF.Sqrt(n[i])) / Alpha) + L2;
        return -(zi - (sign * L1)) / denom;
    }

    /// <summary>
    /// Bucket 0 is always present, and the body is cut to 16,384 characters. The prefixes keep the
    /// same word in subject, sender and body as separate features.
    /// </summary>
    private static HashSet<int> ExtractFeatureBuckets(string subject, string from, string body)
    {
        var set = new HashSet<int> { 0 }; // Bias-Bucket
        AddTokens(set, "subj:", subject);
        // The From header is used twice: once tokenized as words, with public mailbox domains
        // removed, and once as identity features.
        AddTokens(set, "from:", StripPublicMailboxDomainsFromFromHeader(from));
        AddSenderIdentityBuckets(set, from);
        AddTokens(set, "body:", body.Length > 16384 ? body[..16384] : body);
        return set;
    }

    /// <summary>
    /// Entfernt Domains öffentlicher Postfachanbieter aus dem From:-Header,
    /// damit sie nicht als Wort-Features trainiert werden.
    /// </summary>
    private static string StripPublicMailboxDomainsFromFromHeader(string rawFrom)
    {
        if (string.IsNullOrWhiteSpace(rawFrom))
            return string.Empty;

        // Each @domain whose registrable part is a public mailbox provider is replaced by a space,
        // so only other domains become word tokens.
        return Regex.Replace(rawFrom, @"@([A-Za-z0-9.\-]+)", m =>
            ReportedSpamReputationService.IsPublicMailboxDomain(PhishingHeuristics.Registrable(m.Groups[1].Value))
                ? " "
                : m.Value);
    }

    /// <summary>
    /// Volle Absender-Adresse und (sofern kein öffentlicher Postfachanbieter)
    /// registrierbare Absender-Domain als zusätzliche Features aus dem From:-Header.
    /// </summary>
    private static void AddSenderIdentityBuckets(HashSet<int> set, string rawFrom)
    {
        if (string.IsNullOrWhiteSpace(rawFrom))
            return;

        var value = rawFrom.Trim();

        // Anzeigename/Winkelklammern entfernen, falls MimeKit.ToString()-Form vorliegt.
        var lt = value.LastIndexOf('<');
        var gt = value.LastIndexOf('>');
        if (lt >= 0 && gt > lt)
            value = value[(lt + 1)..gt];

        value = value.Trim().Trim('<', '>', '"', '\'').ToLowerInvariant();

        var at = value.LastIndexOf('@');
        // Text is required on both sides of the last @; "@x" and "x@" yield no identity features.
        if (at <= 0 || at >= value.Length - 1)
            return;

        set.Add(HashFeature("fromaddr:" + value));

        var registrableDomain = PhishingHeuristics.Registrable(value[(at + 1)..]);
        // The domain feature is added only when the registrable domain contains a dot and is not a
        // public mailbox provider.
        if (registrableDomain.Contains('.') && !ReportedSpamReputationService.IsPublicMailboxDomain(registrableDomain))
            set.Add(HashFeature("fromdom:" + registrableDomain));
    }

    /// <summary>
    /// Words shorter than 2 or longer than 40 are dropped but do not reset previous, so "buy a car"
    /// yields buy, car and buy_car.
    /// </summary>
    private static void AddTokens(HashSet<int> set, string prefix, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Unigramme plus Bigramme aus aufeinanderfolgenden Wort-Token.
        string? previous = null;
        foreach (Match m in WordRegex().Matches(text.ToLowerInvariant()))
        {
            var word = m.Value;
            if (word.Length < 2 || word.Length > 40)
                continue;

            set.Add(HashFeature(prefix + word));
            if (previous is not null)
                set.Add(HashFeature(prefix + previous + '_' + word));
            previous = word;
        }
    }

    /// <summary>
    /// Hashes UTF-16 chars rather than bytes and keeps the low 18 bits. A hash of 0 moves to 1, so
    /// no feature lands on the bias bucket.
    /// </summary>
    private static int HashFeature(string s)
    {
        // FNV-1a 32-bit, Hashing Trick auf 2^18 Buckets
        uint h = 2166136261u;
        foreach (var c in s)
        {
            h ^= c;
            h *= 16777619u;
        }
        var idx = (int)(h & (uint)FeatureSpaceMask);
        return idx == 0 ? 1 : idx; // Bucket 0 ist der Bias
    }

    // 500 ms Matchtimeout an den HTML-Strip-Regexen (ScriptStyle / HtmlComment / HtmlTag).
    [GeneratedRegex(@"[a-z0-9äöüß\-\$€!]+", RegexOptions.CultureInvariant)]
    private static partial Regex WordRegex();

    /// <summary>
    /// The backreference makes the closing tag match the opening one.
    /// </summary>
    [GeneratedRegex(@"<(script|style|head)\b[^>]*>.*?</\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline, 500)]
    private static partial Regex ScriptStyleRegex();

    [GeneratedRegex(@"<!--.*?-->", RegexOptions.Singleline, 500)]
    private static partial Regex HtmlCommentRegex();

    [GeneratedRegex(@"<[^>]+>", RegexOptions.None, 500)]
    private static partial Regex HtmlTagRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
