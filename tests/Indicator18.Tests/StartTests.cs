using System;
using System.Threading;
using Xunit;

namespace Indicator18.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_ProcessesTheClosedBarsAndIngestsLiveTrades()
        {
            using var host = new TestHost();
            // Every bar but the forming one has gone through the closed-bar pipeline.
            var engine = TestHost.Get<Trading.StrategyContext>(host.Indicator, "signalEngine");
            Assert.Equal(host.History.Count - 1, engine.hlk);


            for (int i = 0; i < 5; i++) host.Trade(6001.25, 2, i % 2 == 0);
            Assert.Equal(5, host.Indicator.MicroTapeCaptureCount);
        }

        [Fact]
        public void RefusedLicence_RequestReachesTheServerAndTheWatermarkIsPainted()
        {
            using var host = new TestHost();
            host.Indicator.Settings = new[] { new TradingPlatform.BusinessLayer.SettingItem("License key", "KEY-THE-STAND-IN-REFUSES") };
            for (int i = 0; i < 300 && host.Licence.RequestCount == 0; i++) Thread.Sleep(50);
            Assert.True(host.Licence.RequestCount > 0);
            Assert.False(host.Indicator.IsLicenseValid());

            // The frame with the indicator differs from the bare chart by the watermark.
            using var withIndicator = host.Paint();
            host.Indicator.Dispose();
            using var bare = host.Paint();
            int changed = 0;
            for (int x = 0; x < bare.Width; x += 4)
                for (int y = 0; y < bare.Height; y += 4)
                    if (bare.GetPixel(x, y) != withIndicator.GetPixel(x, y)) changed++;
            Assert.True(changed > 20);
        }

        [Fact]
        public void StoredLicence_OfThisProductIsPrefilledAtStartAndAskedOfTheServer()
        {
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "i18-lic-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("USERPROFILE", folder);
            try
            {
                var tag = (string)typeof(Indicator18).GetNestedType("VelnoLiaStudioDataLicense", System.Reflection.BindingFlags.NonPublic).GetField("CloudStudioHostTag", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
                var mixed = "Suite-" + string.Concat(System.Linq.Enumerable.Select(tag, (c, i) => i % 2 == 0 ? char.ToUpperInvariant(c) : c));
                // Stored as the manager stores an active licence, but validated too long ago to
                // pass offline: the stand-in has to be asked.
                void Store(string key, string product) => App.Licensing.LicenseStorage.SaveLicense(new TelvaVia.LicenseValidationResult
                { Key = key, ProductCode = product, IsActive = true, LastValidatedUtc = DateTime.UtcNow.AddDays(-30) }, Resources.TextResources.LicenseStorageKey());

                Store("KEY-OTHER-PRODUCT", "Another product");
                using (var other = new TestHost())
                    Assert.Equal("", other.Indicator.LicenseKey);

                Store("KEY-STORED-1", mixed);
                using var host = new TestHost();
                Assert.Equal("KEY-STORED-1", host.Indicator.LicenseKey);
                for (int i = 0; i < 300 && host.Licence.RequestCount == 0; i++) Thread.Sleep(50);
                Assert.Contains("KEY-STORED-1", host.Licence.LastBody);
                Assert.False(host.Indicator.IsLicenseValid());
            }
            finally
            {
                Environment.SetEnvironmentVariable("USERPROFILE", null);
                try { System.IO.Directory.Delete(folder, true); } catch { }
            }
        }

        [Fact]
        public void LicensedFrame_PaintsThePanelsPastTheLicenceWall()
        {
            using var host = new TestHost();
            host.PassLicenceGate();
            for (int i = 0; i < 40; i++) host.Trade(6001.25 + (i % 4) * 0.25, 2 + i % 5, i % 3 == 0);
            host.Indicator.Update(TradingPlatform.BusinessLayer.UpdateReason.NewTick);

            // Left of the bars the bare chart is empty; past the wall the quick-panel button and
            // the top-centre panel paint there.
            using var frame = host.Paint();
            int painted = 0;
            for (int x = 0; x < 350; x += 2)
                for (int y = 0; y < frame.Height; y += 2)
                    if (frame.GetPixel(x, y).ToArgb() != System.Drawing.Color.Black.ToArgb()) painted++;
            Assert.True(painted > 500, painted.ToString());
        }

        [Fact]
        public void Dispose_DetachesFromTheFeed()
        {
            var host = new TestHost();
            host.Trade(6001.0, 1, true);
            host.Dispose();
            Assert.True(host.Indicator._removed);
            host.Trade(6001.0, 1, true);
            Assert.Equal(1, host.Indicator.MicroTapeCaptureCount);
        }
    }
}
