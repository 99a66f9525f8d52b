/*
 * Holds the fixed reason text used when the license server can't be reached.
 */
namespace TelvaVia
{
    public static class LicenseValidationReasons
    {
        public const string Unreachable = "License server unreachable";
    }
}
