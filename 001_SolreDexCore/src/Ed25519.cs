using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SolreDex.Core;

/// <summary>
/// Ed25519 public keys and signature verification.
/// </summary>
internal static class Ed25519
{
    /// <exception cref="LicenseException">The key is not base64 or not 32 bytes.</exception>
    public static Ed25519PublicKeyParameters PublicKey(string base64)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(base64); }
        catch (FormatException) { throw new LicenseException(LicenseError.Malformed); }
        // Ed25519 public keys are exactly 32 bytes; any other length is reported as malformed
        // rather than reaching the signer.
        if (raw.Length != 32) throw new LicenseException(LicenseError.Malformed);
        return new Ed25519PublicKeyParameters(raw, 0);
    }

    /// <summary>Returns <c>false</c> for a signature of the wrong length.</summary>
    public static bool Verify(Ed25519PublicKeyParameters key, byte[] payload, byte[] signature)
    {
        // Ed25519 signatures are 64 bytes, so other lengths are rejected before the signer sees
        // them.
        if (signature.Length != 64) return false;
        var verifier = new Ed25519Signer();
        // False initialises the signer for verification, not signing.
        verifier.Init(false, key);
        verifier.BlockUpdate(payload, 0, payload.Length);
        return verifier.VerifySignature(signature);
    }
}
