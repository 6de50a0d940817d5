/*
 * Covers the RNG factory's lookup by name or number, the Mersenne Twister generator used through
 * IRNG, values read from application config, and the LogFiles writer.
 */
using Common.Configuration;
using CreateLogFiles;
using RNG.Common.Interfaces;
using RNG.Consumer.Factory;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void RngFactory_MapsNamesAndNumbers_AndRejectsTheRest()
        {
            RngFactory factory = new RngFactory();
            // Names and numeric strings both resolve; "3" and "MersenneTwister" give the same
            // type.
            Assert.IsType<RNG.VelmeRo.DIRNG>(factory.GetRNG("DI_RNG"));
            Assert.IsType<RNG.TortaRel.TortaRelRNG>(factory.GetRNG("2"));
            Assert.IsType<RNG.MersenneTwister.RNG>(factory.GetRNG("MersenneTwister"));
            Assert.IsType<RNG.MersenneTwister.RNG>(factory.GetRNG("3"));
            // Numbers with no matching generator throw InvalidOperationException, an unknown name
            // throws ArgumentException, and null throws ArgumentNullException.
            Assert.Throws<InvalidOperationException>(() => factory.GetRNG("7"));
            Assert.Throws<InvalidOperationException>(() => factory.GetRNG("0"));
            Assert.Throws<ArgumentException>(() => factory.GetRNG("jallemex"));
            Assert.Throws<ArgumentNullException>(() => factory.GetRNG(null));
        }

        [Fact]
        public void MersenneTwister_DrawsWithinRange_ThroughIRNG()
        {
            using (IRNG rng = new RngFactory().GetRNG("MersenneTwister"))
            {
                Assert.True(rng.Connect(false, "test", "", ""));
                // Both bounds are inclusive: 2000 draws from 1 to 6 are expected to hit all six
                // values.
                List<int> draws = rng.RandomFrequency(2000, 1, 6);
                Assert.Equal(2000, draws.Count);
                Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, draws.Distinct().OrderBy(x => x));
                // A range with min equal to max returns that value; max below min throws.
                Assert.Equal(5, rng.Random(5, 5));
                Assert.Throws<ArgumentOutOfRangeException>(() => rng.Random(5, 4));
                Assert.Throws<ArgumentOutOfRangeException>(() => rng.Random(9, 3));

                List<int> shuffled = rng.RandomizeList(new RandomizeListRequest { RandomizeList = Enumerable.Range(0, 50).ToList() });
                Assert.Equal(Enumerable.Range(0, 50), shuffled.OrderBy(x => x));
                // A shuffle of 50 items coming back in its original order is improbable enough to
                // count as a failure.
                Assert.NotEqual(Enumerable.Range(0, 50), shuffled);
                // A request whose list is unset returns null instead of throwing.
                Assert.Null(rng.RandomizeList(new RandomizeListRequest()));

                // From 1 to 4, excluding 1, 2 and 4, only 3 remains, so every one of the 20 draws
                // must return it.
                var exclusion = new RandomizeWithExclusionRequest { Start = 1, End = 4, ExclusionList = new List<int> { 1, 2, 4 } };
                for (int i = 0; i < 20; i++)
                    Assert.Equal(3, rng.GetRandomWithExclusion(exclusion));
                Assert.True(rng.Disconnect());
            }
        }

        [Fact]
        public void AppConfig_ReadsSettings()
        {
            // These values come from the test project's config file.
            Assert.Equal("/srv/media", AppConfig.GetMediaDirectoryPath());
            Assert.Equal(6, AppConfig.AccountNumberPaddingCount());
        }

        [Fact]
        public void LogFiles_WriteErrorAndDataLogs_UnlessSwitchedOff()
        {
            // A new directory per run means the Single() lookups below see only this test's files.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            new LogFiles("svc", "true", false).ErrorLog(dir, "first error");
            LogFiles data = new LogFiles("data", "true", true);
            data.DataLog(dir, "row 1");
            data.DataLog(dir, "row 2");
            // "false" switches logging off, so no file with this prefix may appear.
            new LogFiles("off", "false", false).ErrorLog(dir, "never");

            string errorFile = Directory.GetFiles(dir, "svc_*.txt").Single();
            // The error line has a prefix, then "==> " and the message.
            Assert.EndsWith("==> first error", File.ReadAllLines(errorFile).Single());
            // Each data log line is written with a trailing space.
            Assert.Equal(new[] { "row 1 ", "row 2 " }, File.ReadAllLines(Directory.GetFiles(dir, "data_*.txt").Single()));
            Assert.Empty(Directory.GetFiles(dir, "off_*"));
        }
    }
}
