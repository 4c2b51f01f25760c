/*
 * Holds fixed uppercase hexadecimal SHA-256 values, each paired with the expected file name of the
 * slicer executable or of its library.
 */
namespace GarraVel.Client.Security;

/// <summary>
/// Feste SHA-256-Werte der offiziell gebauten TELSAREX-Orca-Startdateien.
/// </summary>
public static class TrustedTelsarexSlicer
{
    public const string Sha256 = "E726B9B542BC935173A84FB8B0A4EE402DCBE70831A0582EAACC9CA9A575D6B1";
    public const string ExpectedFileName = "TELSAREX-OrcaSlicer.exe";

    public const string LibrarySha256 = "598F65790E93A417C554EF6DB349660F2867E084F95EE83DBE4C62BB179CE606";
    public const string ExpectedLibraryFileName = "OrcaSlicer.dll";
}
