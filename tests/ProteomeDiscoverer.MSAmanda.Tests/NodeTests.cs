/*
 * Tests that run the node through ExampleHost over the sample FASTA and MGF files and check what
 * comes back: parameter parsing and mirroring, target and decoy matches, modifications, the second
 * search, protein scoring and the score filter. Run builds a host from "Name = value" lines and
 * searches only the spectra whose first scan number is listed. Best then picks that scan's rank-1
 * target match. The sample spectra are loaded once and shared by every test.
 * ProcessingNodesSpectraData.Connections is static and is never cleared, so checks on it use
 * Contains rather than exact contents.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using MSAmanda.Utils;
using ProteomeDiscoverer.MSAmanda.Example;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.ProcessingNodeScores;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.DataLayer.DataAccess;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Xunit;

namespace ProteomeDiscoverer.MSAmanda.Tests
{
    public class NodeTests
    {
        /// <summary>
        /// Both paths are relative to the test output directory, so the sample folder has to be
        /// copied next to the test assembly; a missing MGF fails the type initializer and so every
        /// test.
        /// </summary>
        private static readonly string Fasta = Path.Combine(AppContext.BaseDirectory, "sample", "sample.fasta");
        private static readonly List<MassSpectrum> Spectra = ExampleHost.ReadMgf(Path.Combine(AppContext.BaseDirectory, "sample", "sample.mgf"));

        /// <summary>
        /// Each line is split at its first '=' only, so a value may itself contain '=';
        /// "MS1Tolerance = 5 ppm" gives key "MS1Tolerance" and value "5 ppm". A line with no '='
        /// throws on p[1], a repeated name throws from ToDictionary, and no lines gives an empty
        /// dictionary.
        /// </summary>
        private static Dictionary<string, string> Values(params string[] lines) =>
            lines.Select(l => l.Split('=', 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim());

        /// <summary>Searches the sample spectra of the given scans with the given parameter lines.</summary>
        private static ExampleHost Run(int[] scans, params string[] lines)
        {
            var host = new ExampleHost(Fasta, Values(lines));
            host.Search(Spectra.Where(s => scans.Contains(s.Header.ScanNumbers[0])).ToList());
            return host;
        }

        /// <summary>
        /// First throws if the scan has no rank-1 target match, so a lost identification fails the
        /// test with InvalidOperationException rather than an assertion message.
        /// </summary>
        private static Match Best(ExampleHost host, int scan) =>
            host.Matches.First(m => !m.Decoy && host.Scan(m.SpectrumID) == scan && m.Hit.SearchEngineRank == 1);

        /// <summary>
        /// "20 mDa" must arrive as 0.02 in Dalton; the values are compared to 9 decimal places, so
        /// rounding from the unit conversion does not fail the test.
        /// </summary>
        [Theory]
        [InlineData("5 ppm", 5, MassUnit.PPM)]
        [InlineData("20 mDa", 0.02, MassUnit.Dalton)]
        [InlineData("0.5 Da", 0.5, MassUnit.Dalton)]
        public void ToleranceParametersReachTheEngineInItsUnits(string value, double expected, MassUnit unit)
        {
            var host = new ExampleHost(Fasta, Values("MS1Tolerance = " + value));

            Tolerance tolerance = host.Node.MS1Tolerance.ToTolerance();

            Assert.Equal(expected, tolerance.Value, 9);
            Assert.Equal(unit, tolerance.Unit);
        }

        [Fact]
        public void ChosenIonSeriesIsSearchedAndMirroredIntoTheWorkflow()
        {
            var host = Run(new[] { 101 }, "IonSettings = c,y,z+1,z+2");

            // This reads the workflow's stored copy of the parameters, not the node's own
            // instances, so it passes only if the node wrote the split ion settings back.
            var stored = host.Workflow.WorkflowTree.GetNodeByProcessingNodeNumber(ExampleHost.NodeNumber).Parameters;
            Assert.Equal("true", stored["UseCIons"].ValueToString());
            Assert.Equal("true", stored["UseZIons"].ValueToString());
            Assert.Equal("false", stored["UseBIons"].ValueToString());
            Assert.Equal("VTDPFYWSNLEK", Best(host, 101).Hit.Sequence);
        }

        [Fact]
        public void EachSampleSpectrumComesBackMatchedToItsPeptide()
        {
            var host = Run(new[] { 101, 102, 103, 104, 105 });

            // Each scan maps to its expected (sequence, protein accession); scan 105 is the only
            // one expected from SMP003.
            var expected = new Dictionary<int, (string, string)>
            {
                { 101, ("VTDPFYWSNLEK", "SMP001") }, { 102, ("AHGIDTLPVQR", "SMP001") }, { 103, ("SEEAFLGTNWGK", "SMP001") },
                { 104, ("LAVFNEHGSPITDAYQR", "SMP001") }, { 105, ("AYVEGLFK", "SMP003") },
            };
            foreach (var scan in expected)
            {
                Match best = Best(host, scan.Key);
                // Single also asserts that the best hit maps to exactly one protein.
                Assert.Equal(scan.Value, (best.Hit.Sequence, host.Accession(best.Hit.ProteinIDs.Single(), false)));
                Assert.True(best.Hit.Scores[host.ScoreID] > 100);
                Assert.Equal(1, host.CustomValue(best, "Search Depth"));
            }
            // No parameter lines are given, yet a decoy match is expected, so decoy search is on
            // by default.
            Assert.Contains(host.Matches, m => m.Decoy && host.Scan(m.SpectrumID) == 101);
            Assert.True(host.Finished);
            Assert.True(host.Validator.AllSent);
        }

        [Fact]
        public void SpectraBeyondOnePackageAreAllSearched()
        {
            var template = Spectra.Take(5).ToList();
            // id % 5 cycles the templates as 1, 2, 3, 4, 0, … over IDs 1 to 1005, so every clone
            // has its own spectrum ID.
            var spectra = Enumerable.Range(1, 1005).Select(id => template[id % 5].Clone(id)).ToList();
            var host = new ExampleHost(Fasta, Values("SpectraAtOnce = 1000", "PerformDecoySearch = false"));

            host.Search(spectra, 250);

            // All 1005 distinct IDs must get a rank-1 match. With SpectraAtOnce = 1000, the
            // messages must be exactly 1000 and then the remaining 5, in that order.
            Assert.Equal(1005, host.Matches.Where(m => m.Hit.SearchEngineRank == 1).Select(m => m.SpectrumID).Distinct().Count());
            Assert.Equal(new[] { "Searched 1000 spectra", "Searched 5 spectra" }, host.Messages.Where(m => m.StartsWith("Searched")));
        }

        [Fact]
        public void DecoySearchFollowsTheValidator()
        {
            var host = Run(new[] { 101, 103 }, "PerformDecoySearch = false");

            Assert.DoesNotContain(host.Matches, m => m.Decoy);
            Assert.NotEmpty(host.Matches);
            Assert.Equal("false", host.Workflow.WorkflowTree.GetNodeByProcessingNodeNumber(ExampleHost.NodeNumber).Parameters["UseDecoyDatabase"].ValueToString());
        }

        [Fact]
        public void SinksAreKeptOnceAndItemsAreKnownByTheirNode()
        {
            var host = new ExampleHost(Fasta, Values());
            host.Node.AddPeptideAssignmentsSink(host);
            host.Search(Spectra.Take(2).ToList());
            var other = new ExampleHost(Fasta, Values());

            // The host is added as a sink a second time. Peptide IDs come from a counter that
            // rises on each created hit, so a match delivered twice would repeat an ID and make
            // the distinct count smaller than the match count.
            Assert.Equal(host.Matches.Count, host.Matches.Select(m => m.Hit.PeptideID).Distinct().Count());
            Assert.Throws<NotSupportedException>(() => host.Node.SetResultValidationSink(new ValidatorNode()));
            // The same scores count as identified only when the item names the node that produced
            // them; other.Node never searched anything.
            Assert.True(host.Node.HasIdentified(new PeptideItem(host.Matches[0].Hit.Scores, host.Node)));
            Assert.False(host.Node.HasIdentified(new PeptideItem(host.Matches[0].Hit.Scores, other.Node)));
        }

        [Fact]
        public void EngineDebugMessagesStayOutOfTheProcessingMessages()
        {
            var host = Run(new[] { 101 });

            Assert.Contains("Searched 1 spectra", host.Messages);
            Assert.DoesNotContain(host.Messages, m => m.StartsWith("Searching"));
        }

        /// <summary>
        /// Each line is refused when the host is constructed, before any search runs: an unknown
        /// name, MissedCleavages out of range, and an unknown tolerance unit. The message must
        /// quote the parameter's name.
        /// </summary>
        [Theory]
        [InlineData("Unknown = 1", "'Unknown'")]
        [InlineData("MissedCleavages = 9", "'MissedCleavages'")]
        [InlineData("MS1Tolerance = 5 furlongs", "'MS1Tolerance'")]
        public void RefusedParameterLinesAreReportedByName(string line, string name)
        {
            var error = Assert.Throws<ParameterException>(() => new ExampleHost(Fasta, Values(line)));

            Assert.Contains(name, error.Message);
        }

        /// <summary>
        /// Both the first and the fifteenth dynamic slot are checked, so any slot in that range has
        /// to be read.
        /// </summary>
        [Theory]
        [InlineData("DynMod_1")]
        [InlineData("DynMod_15")]
        public void DynamicModificationIsReportedAndStaticOneIsNot(string slot)
        {
            var host = Run(new[] { 106 }, "StatMod_1 = Carbamidomethyl / +57.021464 Da (C)", slot + " = Oxidation / +15.994915 Da (M)");

            Match best = Best(host, 106);
            // The expected ID is taken from the stored parameter; Modification.Parse gives every
            // modification with the same name the same ID.
            int oxidation = ((ModificationParameter)host.Workflow.WorkflowTree.GetNodeByProcessingNodeNumber(ExampleHost.NodeNumber).Parameters[slot]).Modification.ID;
            Assert.Equal("TCAMDGNFSVEPLYK", best.Hit.Sequence);
            // Position 3 is zero-based and points at the M of TCAMDGNFSVEPLYK (T0 C1 A2 M3), while
            // the reported name counts from one, giving "M4". Single also shows that the static
            // carbamidomethyl on C is not listed.
            Assert.Equal((oxidation, 3), best.Hit.Modifications.Select(m => (m.ModificationID, m.Position)).Single());
            Assert.Equal(new[] { "Oxidation@M4" }, host.ModificationNames(best));
        }

        [Fact]
        public void DynamicTerminalModificationIsReportedAsTerminal()
        {
            var host = Run(new[] { 107 }, "DynNMod = Acetyl / +42.010565 Da (Any N-Terminus)");

            Match best = Best(host, 107);
            Assert.Equal("GSLEVWAPDTNR", best.Hit.Sequence);
            // An "Any N-Terminus" modification must appear only among the terminal modifications,
            // not the residue ones.
            Assert.Equal(PositionType.Any_N_Terminus, best.Hit.TerminalModifications.Single().PositionType);
            Assert.Empty(best.Hit.Modifications);
        }

        [Fact]
        public void DynamicModificationOnAStaticResidueIsDropped()
        {
            // C is both static and a dynamic target here. No target match may carry a dynamic
            // modification at index 1, the C, and "Search Space" must stay 1 for each of them.
            var host = Run(new[] { 106 }, "StatMod_1 = Carbamidomethyl / +57.021464 Da (C)", "DynMod_1 = Oxidation / +15.994915 Da (M, C)");

            var targets = host.Matches.Where(m => !m.Decoy).ToList();
            Assert.Equal("TCAMDGNFSVEPLYK", Best(host, 106).Hit.Sequence);
            Assert.All(targets, m => Assert.DoesNotContain(m.Hit.Modifications, p => p.Position == 1));
            Assert.All(targets, m => Assert.Equal(1, host.CustomValue(m, "Search Space")));
        }

        [Fact]
        public void SecondSearchFindsTheFurtherPrecursorOnAPersistedCleanedSpectrum()
        {
            var host = Run(new[] { 108 }, "PerformSecondSearch = true");
            var withoutSecond = Run(new[] { 108 });

            MassSpectrum original = Spectra.Single(s => s.Header.ScanNumbers[0] == 108);
            var first = host.Matches.Single(m => !m.Decoy && m.Hit.Sequence == "AHGIDTLPVQR");
            var second = host.Matches.Single(m => !m.Decoy && m.Hit.Sequence == "FGELTDHAVQYNPSR");
            // The first-pass peptide keeps the original spectrum ID at depth 1. The second peptide
            // comes from a new spectrum ID at depth 2.
            Assert.Equal(original.Header.SpectrumID, first.SpectrumID);
            Assert.Equal(1, host.CustomValue(first, "Search Depth"));
            Assert.Equal(2, host.CustomValue(second, "Search Depth"));
            Assert.NotEqual(original.Header.SpectrumID, second.SpectrumID);
            MassSpectrum clone = host.Services.SpectrumProcessingService.Spectra[second.SpectrumID];
            // The clone is connected under the spectrum selector's node number, not the search
            // node's.
            Assert.Contains((host.Node.WorkflowID, ExampleHost.SpectrumSelectorNumber, second.SpectrumID), ProcessingNodesSpectraData.Connections);
            // The clone must keep at least one peak and have lost at least 10, and each kept peak
            // must sit at a position of an original peak.
            Assert.InRange(clone.PeakCentroids.Count, 1, original.PeakCentroids.Count - 10);
            Assert.All(clone.PeakCentroids, p => Assert.Contains(original.PeakCentroids, o => o.Position == p.Position));
            Assert.All(withoutSecond.Matches, m => Assert.Equal(1, withoutSecond.CustomValue(m, "Search Depth")));
            Assert.DoesNotContain(withoutSecond.Matches, m => m.Hit.Sequence == "FGELTDHAVQYNPSR");
        }

        [Fact]
        public void ProteinScoresComeFromTheNodesMatches()
        {
            var host = Run(new[] { 101, 102, 105 });
            var strict = Run(new[] { 105 }, "PeptideCutOffScore = 100000");

            // The expected SMP001 score is the sum of the best scores for scans 101 and 102,
            // formatted with two decimals in the invariant culture, as the line is.
            double expected = new[] { 101, 102 }.Sum(scan => Best(host, scan).Hit.Scores[host.ScoreID]);
            Assert.Contains("protein SMP001 score " + expected.ToString("F2", CultureInfo.InvariantCulture), host.ProteinScoreLines());
            Assert.Equal(new[] { "protein SMP003 not scored" }, strict.ProteinScoreLines());
        }

        /// <summary>
        /// The peptides are (0.5, spectrum 1), (0.25, spectrum 1) and (0.125, spectrum 2). Taking
        /// the best per spectrum gives 0.5 + 0.125 = 0.625. A cut-off of 0.4 is reached by 0.5, so
        /// the protein is scored; 0.6 is reached by none, giving false and 0. A missing or
        /// unparsable cut-off still scores 0.625.
        /// </summary>
        [Theory]
        [InlineData("0.4", true, 0.625)]
        [InlineData("0.6", false, 0)]
        [InlineData(null, true, 0.625)]
        [InlineData("not a number", true, 0.625)]
        public void ProteinScoreSumsTheBestMatchOfEachSpectrumOnceOneReachesTheCutOff(string cutOff, bool scored, double expected)
        {
            var descriptors = new Dictionary<string, string>();
            if (cutOff != null)
                descriptors["PeptideCutOffScore"] = cutOff;
            var score = new PeptideIdentificationMainScore();
            score.Initialize(new ListDictionary { { ProcessingNodeScoreInitValues.XmlDescriptors, descriptors } });
            var peptides = new[] { (0.5, 1), (0.25, 1), (0.125, 2) }
                .Select(p => new PeptideDataForProteinScoring { PeptideScore = p.Item1, SpectrumID = p.Item2 }).ToList();

            Assert.Equal(scored, score.CalculateProteinScore("", 1, peptides, out double proteinScore));
            Assert.Equal(expected, proteinScore);
        }

        [Fact]
        public void ScoreFilterComparesTheScoresTheNodeAttached()
        {
            var host = Run(new[] { 101, 105 });
            double score101 = Best(host, 101).Hit.Scores[host.ScoreID];
            // The "R" format round-trips the double exactly, so the threshold equals scan 101's
            // score. Scan 101 passing then shows that an equal score passes.
            string threshold = score101.ToString("R", CultureInfo.InvariantCulture);

            var lines = host.FilterLines(Values("ScoreThreshold = " + threshold)).ToList();

            Assert.Contains(lines, l => l.Contains("scan 101 VTDPFYWSNLEK") && l.EndsWith("passes"));
            Assert.Contains(lines, l => l.Contains("scan 105 AYVEGLFK") && l.EndsWith("filtered out"));
            ReadFilter("ScoreThreshold", threshold, out var parameters);
            // An item carrying none of the node's scores is expected to pass rather than be
            // filtered out.
            Assert.True(new AmandaScoreFilter(parameters).IsPassingFilter(new PeptideItem(new Dictionary<Guid, double>(), host.Node)));
        }

        /// <summary>
        /// Within range, 1000 loads and 2000 fails; an unknown setting name also fails.
        /// </summary>
        [Theory]
        [InlineData("ScoreThreshold", "1000", ResultFilterLoadError.OK)]
        [InlineData("ScoreThreshold", "2000", ResultFilterLoadError.Failed)]
        [InlineData("MinimumScore", "10", ResultFilterLoadError.Failed)]
        public void ScoreFilterLoadsOnlyKnownSettingsInRange(string name, string value, ResultFilterLoadError expected)
        {
            Assert.Equal(expected, ReadFilter(name, value, out _));
        }

        [Fact]
        public void ExampleReportsWhyTheFilterCouldNotBeLoaded()
        {
            var host = Run(new[] { 101 });

            string line = host.FilterLines(Values("ScoreThreshold = 2000")).Single();

            Assert.StartsWith("score filter could not be loaded (Failed)", line);
            // The prefix "score filter could not be loaded (Failed)" is 41 characters long, so
            // from index 40 on the name must appear in the reason that follows it.
            Assert.Contains("ScoreThreshold", line.Substring(40));
        }

        /// <summary>
        /// The single filter parameter uses the name as both its name and display name, and null is
        /// passed for ReadParameters' second argument.
        /// </summary>
        private static ResultFilterLoadError ReadFilter(string name, string value, out Dictionary<string, ProcessingNodeParameter> parameters)
        {
            var settings = new FilterInfoSetXmlFilterInfo
            {
                Parameter = new[] { new FilterInfoSetXmlFilterInfoParameter { ParameterName = name, ParameterDisplayName = name, ParameterValue = value } }
            };
            return AmandaScoreFilter.ReadParameters(settings, null, out parameters);
        }
    }
}
