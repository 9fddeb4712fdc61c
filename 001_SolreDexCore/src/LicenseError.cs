namespace SolreDex.Core;

/// <summary>Why a license key was refused; <see cref="LicenseException.Describe"/> words each.</summary>
public enum LicenseError
{
    Malformed,
    UnsupportedVersion,
    BadSignature,
}
