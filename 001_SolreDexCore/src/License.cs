using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolreDex.Core;

/// <summary>What a key unlocks: who it is for, what they bought, when it was issued.
///
/// <para>Date only, deliberately — there is no time zone to disagree about, and
/// nothing in the app needs finer resolution.</para>
///
/// <para>The unique string makes identical purchases' keys bit-distinct, which a
/// signature scheme would otherwise make impossible — same signer, same message,
/// same signature. It is not a replay guard.</para>
///
/// <para><see cref="Subscription"/> is the one optional field. When present the key
/// is a subscription key. It is absent from licences signed without a
/// subscription reference.</para></summary>
public sealed record LicenseInfo(string Email, string Plan, string Issued, string Nonce, string? Subscription = null)
{
    public bool IsSubscription => Subscription is not null;

    /// <summary>"Pro Monthly" / "Pro Yearly"; plain "Pro" for a direct licence or one that did not say which.</summary>
    public string PlanName => Plan switch
    {
        "monthly" => "Pro Monthly",
        "yearly" => "Pro Yearly",
        _ => "Pro",
    };

    /// <summary>
    /// Returns null, never throws, for anything not a JSON object with string fields e, p, d and n.
    /// </summary>
    internal static LicenseInfo? FromPayload(byte[] payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            static string? Get(JsonElement r, string name)
                => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            var email = Get(root, "e");
            var plan = Get(root, "p");
            var issued = Get(root, "d");
            // The unique string is required; it exists so two identical
            // purchases produce distinct keys.
            var nonce = Get(root, "n");
            if (email is null || plan is null || issued is null || nonce is null) return null;

            string? subscription = null;
            // A null "s" counts as absent. An empty string also yields no subscription, so the key
            // is read as lifetime, and a TT2 prefix then fails the prefix check.
            if (root.TryGetProperty("s", out var s) && s.ValueKind != JsonValueKind.Null)
            {
                // Any other type makes the whole payload invalid rather than being ignored.
                if (s.ValueKind != JsonValueKind.String) return null;
                subscription = s.GetString() is { Length: > 0 } value ? value : null;
            }

            return new LicenseInfo(email, plan, issued, nonce, subscription);
        }
        catch
        {
            return null;
        }
    }
}

public sealed class LicenseException : Exception
{
    public LicenseError Kind { get; }
    /// <summary>
    /// The message is fixed from the kind, so callers can show it as is.
    /// </summary>
    public LicenseException(LicenseError kind) : base(Describe(kind)) => Kind = kind;

    public static string Describe(LicenseError kind) => kind switch
    {
        LicenseError.Malformed =>
            "That doesn't look like a SolreDex license key. Paste the whole key, starting with TT1. or TT2.",
        LicenseError.UnsupportedVersion =>
            "This key is for a newer SolreDex version. Please update the app.",
        LicenseError.BadSignature =>
            "This key isn't valid. Check for a copy/paste error, or reply to your purchase email for help.",
        _ => "Invalid license key.",
    };
}

/// Verifies SolreDex license keys against an Ed25519 public key.
/// Holds no secret, so it can check keys but never mint one.
public sealed class LicenseVerifier
{
    readonly Ed25519PublicKeyParameters _publicKey;

    internal const string LifetimeVersion = "TT1";
    internal const string SubscriptionVersion = "TT2";

    public LicenseVerifier(string publicKeyBase64)
    {
        _publicKey = Ed25519.PublicKey(publicKeyBase64);
    }

    public LicenseInfo Verify(string key)
    {
        // Keys are prefix, payload and signature, separated by dots.
        var parts = key.Trim().Split('.');
        if (parts.Length != 3 || parts[1].Length == 0 || parts[2].Length == 0)
            throw new LicenseException(LicenseError.Malformed);

        // An unknown TT prefix means a newer format, reported separately from arbitrary garbage.
        if (parts[0] != LifetimeVersion && parts[0] != SubscriptionVersion)
            throw new LicenseException(
                parts[0].StartsWith("TT", StringComparison.Ordinal)
                    ? LicenseError.UnsupportedVersion
                    : LicenseError.Malformed);

        var payload = Base64Url.Decode(parts[1]) ?? throw new LicenseException(LicenseError.Malformed);
        var signature = Base64Url.Decode(parts[2]) ?? throw new LicenseException(LicenseError.Malformed);

        // The signature is checked over the raw payload bytes before any JSON is parsed, so
        // unsigned content never reaches the parser.
        if (!Ed25519.Verify(_publicKey, payload, signature))
            throw new LicenseException(LicenseError.BadSignature);

        var info = LicenseInfo.FromPayload(payload) ?? throw new LicenseException(LicenseError.Malformed);

        // The prefix advertises what the payload contains, and the two must not
        // disagree: a TT1 carrying an "s" field, or a TT2 without one, is not a
        // licence any issuer wrote. Refusing beats unlocking.
        if ((parts[0] == SubscriptionVersion) != info.IsSubscription)
            throw new LicenseException(LicenseError.Malformed);

        return info;
    }
}

/// Holds the signing key and issues license keys.
public sealed class LicenseIssuer
{
    readonly Ed25519PrivateKeyParameters _privateKey;

    public LicenseIssuer(string privateKeyBase64)
    {
        // The key is the 32-byte seed, the same form GenerateKeypair returns.
        _privateKey = new Ed25519PrivateKeyParameters(Convert.FromBase64String(privateKeyBase64.Trim()), 0);
    }

    public string PublicKeyBase64
        => Convert.ToBase64String(_privateKey.GeneratePublicKey().GetEncoded());

    public static (string PrivateKey, string PublicKey) GenerateKeypair()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        var priv = new Ed25519PrivateKeyParameters(seed, 0);
        return (Convert.ToBase64String(seed), Convert.ToBase64String(priv.GeneratePublicKey().GetEncoded()));
    }

    /// <param name="date">The issue date, written as its UTC calendar day; defaults
    ///   to now. It is display metadata and never verified.</param>
    /// <param name="nonce">Makes two purchases' keys distinct; see <see cref="NonceForPurchase"/>.</param>
    /// <param name="subscription">The provider's reference for the subscription,
    ///   embedded as "s". <b>Presence selects the TT2 prefix</b>. Absent fields are
    ///   omitted from the payload, not emitted empty, because a present-but-empty
    ///   "s" is rejected by the verifier.</param>
    public string Issue(string email, string plan = "pro", DateTimeOffset? date = null, string? nonce = null, string? subscription = null)
    {
        // The email is trimmed and lowercased before signing, so the signed value is canonical.
        var day = (date ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Eight hex characters taken from a new GUID.
        nonce ??= Guid.NewGuid().ToString("N")[..8].ToLowerInvariant();

        // Hand-assembled rather than JsonSerializer'd so the canonical order travels
        // explicitly at the call site instead of depending on property order: d, e, n, p, then s.
        var json = $"{{\"d\":{System.Text.Json.JsonSerializer.Serialize(day)},\"e\":{System.Text.Json.JsonSerializer.Serialize(email.Trim().ToLowerInvariant())},\"n\":{System.Text.Json.JsonSerializer.Serialize(nonce)},\"p\":{System.Text.Json.JsonSerializer.Serialize(plan)}";
        // "s" is only emitted for a subscription, so lifetime payloads match the TT1 rule the
        // verifier enforces.
        if (subscription is not null)
            json += $",\"s\":{System.Text.Json.JsonSerializer.Serialize(subscription)}";
        json += "}";

        var payload = Encoding.UTF8.GetBytes(json);

        var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        signer.Init(true, _privateKey);
        signer.BlockUpdate(payload, 0, payload.Length);
        var signature = signer.GenerateSignature();

        // The prefix comes from the same null test as the "s" field, so prefix and payload always
        // agree.
        var prefix = subscription is null ? LicenseVerifier.LifetimeVersion : LicenseVerifier.SubscriptionVersion;
        return $"{prefix}.{Base64Url.Encode(payload)}.{Base64Url.Encode(signature)}";
    }

    /// <summary>8 lowercase hex characters, deterministic in the provider's order id:
    /// SHA-256 of the id, first eight hex digits. The same purchase, re-delivered,
    /// regenerates the same nonce and therefore the same key.</summary>
    public static string NonceForPurchase(string id)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant()[..8];
}
