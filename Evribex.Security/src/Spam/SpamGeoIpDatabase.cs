using System.Globalization;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using MaxMind.Db;

namespace Evribex.Security.Spam;

/// <summary>Liest die lokale GeoIP-/ASN-Datenbank im mmdb-Format (MaxMind GeoLite2 oder DB-IP Lite).
/// Die Nachschlagen laufen lokal, ohne Anfrage pro Mail. Fehlt die Datenbank, liefert <see cref="Lookup"/>
/// <c>null</c> und die GeoIP-Regel bleibt neutral.</summary>
/// <remarks>Thread-sicher: <see cref="Load"/>/<see cref="Dispose"/> schreiben unter einem Writer-Lock,
/// Lookups und Status laufen unter dem Reader-Lock.</remarks>
public sealed class SpamGeoIpDatabase : IDisposable
{
	/// <summary>Namensnennung fuer DB-IP Lite (CC BY 4.0).</summary>
	public const string DbIpAttribution = "IP Geolocation by DB-IP (https://db-ip.com), CC BY 4.0";

	public const string MaxMindAttribution = "This product includes GeoLite2 data created by MaxMind, available from https://www.maxmind.com";

	private readonly System.Threading.ReaderWriterLockSlim _rwLock = new(System.Threading.LockRecursionPolicy.NoRecursion);
	private volatile Reader? _country;
	private volatile Reader? _asn;
	private volatile bool _disposed;

	public string? Source { get; private set; }

	public DateTimeOffset? LastUpdateUtc { get; set; }

	public string? LastError { get; set; }

	public bool IsAvailable => !this._disposed && (this._country is not null || this._asn is not null);

	/// <summary>Oeffnet die angegebenen Dateien und ersetzt die geladenen Reader; die alten Reader werden
	/// freigegeben. Liefert <c>true</c>, wenn mindestens eine Datenbank geladen wurde.</summary>
	public bool Load(string? countryPath, string? asnPath, string? source = null)
	{
		// The flag is checked again under the write lock. A Dispose that runs between here and
		// there would otherwise leave these newly opened readers stranded.
		if(this._disposed) return false;
		// Files are opened before the lock is taken, so slow file I/O never blocks concurrent
		// lookups. A null or missing path yields null, which clears that database on swap.
		Reader? country = TryOpen(countryPath);
		Reader? asnDb = TryOpen(asnPath);
		try
		{
			this._rwLock.EnterWriteLock();
			try
			{
				if(this._disposed)
				{
					country?.Dispose();
					asnDb?.Dispose();
					return false;
				}
				// Old readers are released only while the write lock is held. No lookup can still
				// be reading a memory-mapped file that is being closed.
				Reader? oldCountry = this._country;
				Reader? oldAsn = this._asn;
				this._country = country;
				this._asn = asnDb;
				this.Source = source;
				oldCountry?.Dispose();
				oldAsn?.Dispose();
			}
			finally { this._rwLock.ExitWriteLock(); }
		}
		catch(ObjectDisposedException)
		{
			country?.Dispose();
			asnDb?.Dispose();
			return false;
		}
		// The result reflects only the new files. Loading a valid ASN file with a bad country path
		// still returns true.
		return country is not null || asnDb is not null;
	}

	private static Reader? TryOpen(string? path)
	{
		if(string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
		try
		{
			return new Reader(path, FileAccessMode.MemoryMapped);
		}
		catch(Exception ex) when (ex is InvalidDatabaseException or IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>Country/ASN of <see cref="Lookup"/> for the link-shield analysis, or <c>null</c>.</summary>
	public SpamGeoIpAnalysisResult? TryAnalyze(IPAddress ip)
		=> this.Lookup(ip) is { } g ? new SpamGeoIpAnalysisResult(g.Country, g.Asn, g.AsnOrganization) : null;

	/// <summary>Liefert Land/ASN zur Quell-IP (<see cref="GeoAsnInfo"/>) — oder <c>null</c>, wenn keine
	/// Datenbank fuer diese Adresse Daten bereithaelt.</summary>
	public GeoAsnInfo? Lookup(IPAddress ip)
	{
		if(this._disposed) return null;
		// IPv4-mapped IPv6 addresses (::ffff:a.b.c.d) are unwrapped so that IPv4-only databases
		// still match them.
		IPAddress addr = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

		string? country = null; long? asnNumber = null; string? asnName = null;
		try
		{
			this._rwLock.EnterReadLock();
			try
			{
				if(this._disposed) return null;

				Reader? countryReader = this._country;
				if(countryReader is not null)
				{
					var info = TryFind(countryReader, addr);
					if(info is not null)
					{
						// Zuerst das Land des Standorts, sonst das Land der Registrierung.
						if(info.TryGetValue("country", out var c) && c is Dictionary<string, object?> cd && cd.TryGetValue("iso_code", out var iso))
							country = iso?.ToString()?.ToUpperInvariant();
						else if(info.TryGetValue("registered_country", out var rc) && rc is Dictionary<string, object?> rcd && rcd.TryGetValue("iso_code", out var riso))
							country = riso?.ToString()?.ToUpperInvariant();
					}
				}

				Reader? asnReader = this._asn;
				if(asnReader is not null)
				{
					var info = TryFind(asnReader, addr);
					if(info is not null)
					{
						// If the ASN value cannot be converted, asnNumber stays null and the
						// country result is kept.
						if(info.TryGetValue("autonomous_system_number", out var a) && a is not null)
							try { asnNumber = Convert.ToInt64(a, CultureInfo.InvariantCulture); } catch(Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { }
						if(info.TryGetValue("autonomous_system_organization", out var o))
							asnName = o?.ToString();
					}
				}
			}
			finally { this._rwLock.ExitReadLock(); }
		}
		catch(ObjectDisposedException)
		{
			return null;
		}
		// An organisation name without a number or country does not count as a hit.
		if(country is not null || asnNumber is not null) return new(country, asnNumber, asnName);
		return null;
	}

	private static Dictionary<string, object?>? TryFind(Reader reader, IPAddress addr)
	{
		try
		{
			// IPv6-Adressen gegen eine reine IPv4-Datenbank liefern nichts.
			if(reader.Metadata.IPVersion == 4 && addr.AddressFamily == AddressFamily.InterNetworkV6) return null;
			return reader.Find<Dictionary<string, object?>>(addr, null);
		}
		catch(Exception ex) when (ex is InvalidDatabaseException or ArgumentException or DeserializationException or InvalidOperationException)
		{
			return null;
		}
	}

	/// <summary>Status der geladenen Datenbanken fuer die Anzeige, inklusive Namensnennung der Quelle.</summary>
	public GeoIpDatabaseStatus GetStatus()
	{
		// Any source other than "maxmind", including null, is shown with the DB-IP attribution.
		string attr = string.Equals(this.Source, "maxmind", StringComparison.OrdinalIgnoreCase) ? MaxMindAttribution : DbIpAttribution;
		// After Dispose the lock is unusable. The status is built without entering it.
		if(this._disposed) return new(false, false, this.Source, null, null, null, null, this.LastUpdateUtc, this.LastError, attr);
		try
		{
			this._rwLock.EnterReadLock();
			try
			{
				Reader? c = this._country, a = this._asn;
				// BuildDate is treated as UTC, so it gets offset zero.
				return new(c is not null, a is not null, this.Source, c?.Metadata.DatabaseType, a?.Metadata.DatabaseType,
					c is null ? null : new DateTimeOffset(c.Metadata.BuildDate, TimeSpan.Zero),
					a is null ? null : new DateTimeOffset(a.Metadata.BuildDate, TimeSpan.Zero),
					this.LastUpdateUtc, this.LastError, attr);
			}
			finally { this._rwLock.ExitReadLock(); }
		}
		catch(ObjectDisposedException)
		{
			return new(false, false, this.Source, null, null, null, null, this.LastUpdateUtc, this.LastError, attr);
		}
	}

	/// <summary>Prueft eine Datei als .mmdb (Groesse, erwarteter Datenbank-Typ, Alter, Probe-Lookup).
	/// Liefert <c>null</c> bei Erfolg, sonst eine Fehlermeldung.</summary>
	public static string? Validate(string path, string kind, string? sanityIp = "8.8.8.8", int maxAgeDays = 400)
	{
		try
		{
			FileInfo fi = new(path);
			// Files under 64 bytes cannot hold a valid database, so they are rejected before any
			// parsing.
			if(!fi.Exists || fi.Length < 64) return "file missing or too small";
			// The limit is 512 << 20 = 536,870,912 bytes (512 MiB).
			if(fi.Length > 512L << 20) return "file too large";
			using var reader = new Reader(path, FileAccessMode.MemoryMapped);
			string type = reader.Metadata.DatabaseType ?? string.Empty;
			// This is a case-insensitive substring match, so kind "Country" accepts
			// "GeoLite2-Country".
			if(type.IndexOf(kind, StringComparison.OrdinalIgnoreCase) < 0) return $"unexpected database type '{type}'";
			// With the default 400 days, a file built more than about 13 months ago fails.
			if(reader.Metadata.BuildDate < DateTime.UtcNow.AddDays(-maxAgeDays)) return $"database too old ({reader.Metadata.BuildDate:yyyy-MM-dd})";
			if(sanityIp is not null)
			{
				var addr = IPAddress.Parse(sanityIp);

				// Eine IPv6-Probe gegen eine reine IPv4-Datenbank ist nicht aussagekraeftig.
				if(reader.Metadata.IPVersion == 4 && addr.AddressFamily == AddressFamily.InterNetworkV6)
					return null;
				var hit = reader.Find<Dictionary<string, object?>>(addr, null);
				// An empty record counts as a failed probe, the same as no record.
				if(hit is null || hit.Count <= 0) return $"sanity lookup of {sanityIp} returned nothing";
			}
			return null;
		}
		catch(Exception ex) when (ex is InvalidDatabaseException or IOException or DeserializationException or ArgumentException or UnauthorizedAccessException)
		{
			return ex.Message;
		}
	}

	/// <summary>SHA-256 der Datei als klein geschriebener Hex-Text.</summary>
	public static string Sha256File(string path)
	{
		using var fs = File.OpenRead(path);
		return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(fs));
	}

	/// <summary>Gibt die Reader und das Lock frei.</summary>
	public void Dispose()
	{
		// The flag is set before the lock is taken, so new Load and Lookup calls return early.
		// Calls already waiting fall into their ObjectDisposedException handlers once the lock is
		// freed.
		if(this._disposed) return;
		this._disposed = true;
		try
		{
			this._rwLock.EnterWriteLock();
			try
			{
				Reader? c = this._country, a = this._asn;
				this._country = null; this._asn = null;
				c?.Dispose();
				a?.Dispose();
			}
			finally { this._rwLock.ExitWriteLock(); }
		}
		catch(ObjectDisposedException) { }
		// The lock is disposed last, after the readers have been swapped out under it.
		this._rwLock.Dispose();
	}
}
