/*
 * Carries one license validation outcome: key, active state, dates, remaining days and messages.
 * It also holds MachineId and BindId tags that LicenseStorage checks against this machine, and
 * LastValidatedUtc, which bounds offline use.
 */
using System;

namespace TelvaVia
{
    public class LicenseValidationResult
    {
        public string Key { get; set; }

        public string ProductCode { get; set; }

        public bool IsActive { get; set; }

        public string Type { get; set; }

        public DateTime? ActivationDate { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public int DaysRemaining { get; set; }

        public string Message { get; set; }

        public string Source { get; set; }

        public string MachineId { get; set; }

        public string InstanceId { get; set; }

        public string InstanceName { get; set; }

        public string BindId { get; set; }

        public DateTime? LastValidatedUtc { get; set; }
    }
}
