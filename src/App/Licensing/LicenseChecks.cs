using System;
using TelvaVia;

namespace App.Licensing
{
    /// <summary>
    /// 라이선스 검증 결과 해석(유효 여부·남은 기간 문구·상태 색)을 담당합니다.
    /// </summary>
    public static class LicenseChecks
    {
        // 오프라인 유예기간: 이 안에서는 캐시된 라이선스를 신뢰합니다.
        public const int DefaultValidityDays = 7;

        public const int MaxCacheDays = 120;

        public const double ClockSkewToleranceDays = 1.0;

        /// <summary>
        /// 라이선스 유효 판단 — 활성·만료와 마지막 검증 시각(오프라인 유예 일수, 미래 시각 허용 오차)을 확인합니다.
        /// </summary>
        public static bool IsUsable(LicenseValidationResult license)
        {
            // Uses a fixed 7-day offline grace. For example, a license last validated 8 days ago
            // is not usable.
            return IsUsable(license, 7);
        }

        public static bool IsUsable(LicenseValidationResult license, int offlineGraceDays)
        {
            if (license == null) return false;
            if (!license.IsActive) return false;
            // Expiry is compared with UtcNow, so ExpirationDate is treated as UTC. A null expiry
            // means there is no end date.
            if (license.ExpirationDate.HasValue && license.ExpirationDate.Value < DateTime.UtcNow) return false;
            if (!license.LastValidatedUtc.HasValue) return false;

            double since = (DateTime.UtcNow - license.LastValidatedUtc.Value).TotalDays;
            // A gap exactly equal to the grace still passes. With a grace of 7, a gap of 7.0 days
            // is allowed and 7.01 days is rejected.
            if (since > offlineGraceDays) return false;
            // Rejects a validation stamp more than one day ahead of the clock, such as when the
            // system clock has been set back two days.
            if ((license.LastValidatedUtc.Value - DateTime.UtcNow).TotalDays > 1.0) return false;

            return true;
        }

        // 상태와 남은 기간 문구.
        public static string DescribeStatus(LicenseValidationResult r)
        {
            if (r == null) return "라이선스 미확인";
            if (!r.IsActive) return "✕ " + (r.Message ?? "APP_FEATURE 라이선스 없음 또는 만료됨");

            if (!r.ExpirationDate.HasValue) return "✔ " + (r.Type ?? "라이선스") + " 사용 가능 (만료 없음)";

            // DaysRemaining is the stored field, not a value recomputed from ExpirationDate, so
            // the text reflects the count as it was saved.
            int days = r.DaysRemaining;
            if (days <= 0)       return "✕ 라이선스 만료됨";
            if (days <= 7)       return $"라이선스 만료 {days}일 남음";
            return "✔ " + (r.Type ?? "라이선스") + $" 사용 가능 (만료까지 {days}일 남음)";
        }

        // 상태 색상 — 적(없음/만료), 녹(영구), 주황(D-7 이내), cyan(여유).
        public static (byte r, byte g, byte b) StatusColor(LicenseValidationResult r)
        {
            if (r == null || !r.IsActive) return (240, 110, 110);        // red   이미 만료/없음/오류
            if (!r.ExpirationDate.HasValue) return (100, 220, 130);       // green 영구 라이선스
            int days = r.DaysRemaining;
            // Uses the same thresholds as DescribeStatus: 0 or less is red, and 1 to 7 is amber.
            if (days <= 0)      return (240, 110, 110); // red   만료
            if (days <= 7)      return (255, 200,  80); // amber D-7 이내
            return (100, 220, 240);                      // cyan  여유
        }
    }
}
