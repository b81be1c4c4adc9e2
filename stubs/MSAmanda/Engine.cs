// Small working replacement for the search engine (MSAmanda.Core), written from what the plug-in
// calls. It digests the FASTA files it is given, applies static and dynamic modifications, takes the
// peptides within the MS1 tolerance of each precursor as candidates, matches their singly charged
// fragment ions against the spectrum and scores them by the binomial chance of matching that many
// ions at random. With the second search on it searches the further precursor peaks of a spectrum
// against the peaks that the best first match left unexplained.
// Taken and not used, as they only tune speed or memory or pick how charges are found: the temp and
// scratch folders, the share of cores, the database size, deisotoping (MS2 and MS1), the intensity
// rank threshold for deisotoping, the charge-determination algorithm, and the isHCD, removeIons2ndSearch
// and last flags. The immonium ions of the "Imm" ion option and the neutral losses of modifications
// are not searched either.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MSAmanda.Utils;

namespace MSAmanda.Core
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message, bool sendToDebugLog)
        {
            Message = message;
            SendToDebugLog = sendToDebugLog;
        }

        public string Message { get; }
        public bool SendToDebugLog { get; }
    }

    public class PeptideSpectrumMatch
    {
        public byte[] Sequence { get; set; }
        public int NrIons { get; set; }
        public int MatchedIons { get; set; }
        public int MissedCleavages { get; set; }
        public int MSAmandaRank { get; set; }
        /// <summary>FASTA name, then start position in the protein, then the IDs of the proteins (1, 2, … in file order).</summary>
        public Dictionary<string, Dictionary<int, List<int>>> ProteinReferences { get; set; }
        /// <summary>Slot 0 the N-terminus, slot i+1 residue i, the last slot the C-terminus.</summary>
        public Modification[] Modifications { get; set; }
        public Precursor Precursor { get; set; }
        public double AvgMassDiffPPM { get; set; }
        internal double[] SlotMasses;
    }

    /// <summary>Matches keyed by the internal score (the chance of a random match; smaller is better).</summary>
    public class PrecusorResults : SortedDictionary<double, List<PeptideSpectrumMatch>>
    {
        public int numberOfPeptideCandidates;
    }

    public class SpectrumMatchesCollection
    {
        public Spectrum spectrum;
        public Spectrum spectrumCleanedSS;
        public PrecusorResults resultsFirstSearchTarget = new PrecusorResults();
        public PrecusorResults resultsFirstSearchDecoy = new PrecusorResults();
        /// <summary>Keyed by the m/z of the precursor peak searched.</summary>
        public Dictionary<double, PrecusorResults> resultsSecondSearchTarget = new Dictionary<double, PrecusorResults>();
        public Dictionary<double, PrecusorResults> resultsSecondSearchDecoy = new Dictionary<double, PrecusorResults>();
    }

    public class MSAmandaEngine
    {
        private readonly List<FastaDBFile> m_fastaFiles;
        private readonly InstrumentSetting m_ions;
        private readonly Enzyme m_enzyme;
        private readonly bool m_useDecoy;
        private readonly Tolerance m_ms1Tolerance, m_ms2Tolerance;
        private readonly List<Modification> m_modifications;
        private readonly int m_missedCleavages, m_maxRank, m_maxNoModifs, m_maxNoDynModifs, m_maxNumberModSites, m_maxNumberNeutralLoss, m_minimumPepLength;
        private readonly bool m_performSecondSearch, m_keepY1Ion, m_removeWaterLosses, m_removeAmmoniaLosses, m_excludeFirstPrecursor;
        private readonly int m_maxMultiplePrec, m_chargeStart, m_chargeEnd;
        private readonly double m_scoreThresholdPeakRemoval, m_scoreThresholdSecondSearch;
        private List<Candidate> m_targets, m_decoys;

        public MSAmandaEngine(string engineTempDir, string scratchDir, double coreRatio, int databaseSize, List<FastaDBFile> fastaFiles,
            InstrumentSetting instrumentSetting, Enzyme enzyme, bool useDecoy, Tolerance ms1Tolerance, Tolerance ms2Tolerance,
            List<Modification> modifications, int missedCleavages, int maxRank, bool performDeisotoping, int maxNoModifs,
            int maxNoDynModifs, int maxNumberModSites, int maxNumberNeutralLoss, int maxNumberNeutralLossModifications,
            int minimumPepLength, bool isHCD, bool performSecondSearch, int maxMultiplePrec, bool keepY1Ion, bool removeWaterLosses,
            bool removeAmmoniaLosses, bool excludeFirstPrecursor, bool deisotopeMS1Peaks, int intensityRankThreshold,
            double scoreThresholdPeakRemoval, double scoreThresholdSecondSearch, int chargeStart, int chargeEnd,
            ChargeDeterminationAlgo chargeDeterminationAlgo, bool removeIons2ndSearch, bool last)
        {
            m_fastaFiles = fastaFiles;
            m_ions = instrumentSetting;
            m_enzyme = enzyme;
            m_useDecoy = useDecoy;
            m_ms1Tolerance = ms1Tolerance;
            m_ms2Tolerance = ms2Tolerance;
            m_modifications = modifications;
            m_missedCleavages = missedCleavages;
            m_maxRank = maxRank;
            m_maxNoModifs = maxNoModifs;
            m_maxNoDynModifs = maxNoDynModifs;
            m_maxNumberModSites = maxNumberModSites;
            m_maxNumberNeutralLoss = maxNumberNeutralLoss;
            m_minimumPepLength = Math.Max(1, minimumPepLength);
            m_performSecondSearch = performSecondSearch;
            m_maxMultiplePrec = maxMultiplePrec;
            m_keepY1Ion = keepY1Ion;
            m_removeWaterLosses = removeWaterLosses;
            m_removeAmmoniaLosses = removeAmmoniaLosses;
            m_excludeFirstPrecursor = excludeFirstPrecursor;
            m_scoreThresholdPeakRemoval = scoreThresholdPeakRemoval;
            m_scoreThresholdSecondSearch = scoreThresholdSecondSearch;
            m_chargeStart = chargeStart;
            m_chargeEnd = chargeEnd;
        }

        public event EventHandler<MessageEventArgs> MessageNotificationEvent;

        /// <summary>The score shown to users: -10·log10 of the internal score.</summary>
        public static double InternalScore2MSAmandaScore(double internalScore) => -10 * Math.Log10(internalScore);

        public Dictionary<int, SpectrumMatchesCollection> PerformSearch(List<Spectrum> spectra)
        {
            if (m_targets == null)
            {
                m_targets = LoadDatabases(f => f.fastaTarged);
                m_decoys = m_useDecoy ? LoadDatabases(f => f.fastaDecoy) : new List<Candidate>();
            }
            Notify($"Searching {spectra.Count} spectra against {m_targets.Count} target and {m_decoys.Count} decoy peptides", true);
            var results = new Dictionary<int, SpectrumMatchesCollection>();
            foreach (Spectrum spectrum in spectra)
            {
                var peaks = spectrum.FragmentsPeaks.OrderBy(p => p.Position).ToList();
                var precursors = new List<Precursor> { spectrum.Precursor };
                var matches = new SpectrumMatchesCollection
                {
                    spectrum = spectrum,
                    resultsFirstSearchTarget = Search(m_targets, peaks, precursors),
                    resultsFirstSearchDecoy = Search(m_decoys, peaks, precursors)
                };
                if (m_performSecondSearch && matches.resultsFirstSearchTarget.Count > 0
                    && InternalScore2MSAmandaScore(matches.resultsFirstSearchTarget.Keys.First()) >= m_scoreThresholdSecondSearch)
                {
                    SecondSearch(matches, peaks);
                }
                results[spectrum.SpectrumId] = matches;
            }
            Notify($"Searched {spectra.Count} spectra", false);
            return results;
        }

        private void Notify(string message, bool sendToDebugLog) => MessageNotificationEvent?.Invoke(this, new MessageEventArgs(message, sendToDebugLog));

        #region Second search

        private void SecondSearch(SpectrumMatchesCollection matches, List<AMassCentroid> peaks)
        {
            Spectrum spectrum = matches.spectrum;
            var firstKey = matches.resultsFirstSearchTarget.First();
            var kept = new List<AMassCentroid>(peaks);
            if (InternalScore2MSAmandaScore(firstKey.Key) >= m_scoreThresholdPeakRemoval)
            {
                var best = firstKey.Value[0];
                var explained = Fragments(best.Sequence, best.SlotMasses, m_removeWaterLosses ? Math.Max(1, m_maxNumberNeutralLoss) : 0,
                        m_removeAmmoniaLosses ? Math.Max(1, m_maxNumberNeutralLoss) : 0)
                    .Where(ion => !(m_keepY1Ion && ion.Series == 'y' && ion.Number == 1 && !ion.IsLoss))
                    .SelectMany(ion => MatchingPeaks(peaks, ion.MOverZ)).ToHashSet();
                kept = peaks.Where(p => !explained.Contains(p)).ToList();
            }
            matches.spectrumCleanedSS = new Spectrum { ScanNumber = spectrum.ScanNumber, SpectrumId = spectrum.SpectrumId, Precursor = spectrum.Precursor, FragmentsPeaks = kept };
            foreach (var peak in kept)
                matches.spectrumCleanedSS.Peaks[ChemicalUtils.GetMassIndex(peak.Position)] = peak;

            var byIntensity = (spectrum.PrecursorsPeaks ?? new List<AMassCentroid>()).OrderByDescending(p => p.Intensity).ToList();
            var searched = byIntensity
                .Where(p => !(m_excludeFirstPrecursor && Math.Abs(p.Position - spectrum.Precursor.MOverZ) <= m_ms1Tolerance.InDalton(spectrum.Precursor.MOverZ)))
                .Take(m_maxMultiplePrec);
            foreach (var peak in searched)
            {
                var precursors = new List<Precursor>();
                for (int charge = peak.Charge > 0 ? peak.Charge : m_chargeStart; charge <= (peak.Charge > 0 ? peak.Charge : m_chargeEnd); charge++)
                {
                    var precursor = new Precursor { Intensity = peak.Intensity, Rank = byIntensity.IndexOf(peak) + 1 };
                    precursor.SetMassCharge(peak.Position, charge, true);
                    precursors.Add(precursor);
                }
                var target = Search(m_targets, kept, precursors);
                if (target.Count > 0)
                    matches.resultsSecondSearchTarget[peak.Position] = target;
                var decoy = Search(m_decoys, kept, precursors);
                if (decoy.Count > 0)
                    matches.resultsSecondSearchDecoy[peak.Position] = decoy;
            }
        }

        #endregion

        #region Scoring

        /// <summary>
        /// Each matched ion counts the same whatever the intensity of its peak, and every peak of
        /// the spectrum enters the chance of a random match; MS Amanda itself weighs the
        /// intensities of the matched peaks in its score.
        /// </summary>
        private PrecusorResults Search(List<Candidate> database, List<AMassCentroid> peaks, List<Precursor> precursors)
        {
            var results = new PrecusorResults();
            if (peaks.Count == 0)
                return results;
            // The chance that one ion meets a peak at random: the share of the m/z range that the
            // peaks cover within the MS2 tolerance.
            double low = peaks[0].Position, high = peaks[peaks.Count - 1].Position;
            double randomMatch = Math.Min(0.99, peaks.Count * 2 * m_ms2Tolerance.InDalton((low + high) / 2) / Math.Max(1, high - low));
            var scored = new SortedDictionary<double, List<PeptideSpectrumMatch>>();
            foreach (Precursor precursor in precursors)
            {
                double window = m_ms1Tolerance.InDalton(precursor.UnChargedMass);
                int first = LowerBound(database, precursor.UnChargedMass - window);
                for (int i = first; i < database.Count && database[i].Mass <= precursor.UnChargedMass + window; i++)
                {
                    Candidate candidate = database[i];
                    results.numberOfPeptideCandidates++;
                    var ions = Fragments(candidate.Peptide.Sequence, candidate.SlotMasses, m_ions.UseWaterLosses ? m_maxNumberNeutralLoss : 0,
                        m_ions.UseAmmoniaLosses ? m_maxNumberNeutralLoss : 0);
                    var errors = new List<double>();
                    foreach (var ion in ions)
                    {
                        var peak = MatchingPeaks(peaks, ion.MOverZ).OrderBy(p => Math.Abs(p.Position - ion.MOverZ)).FirstOrDefault();
                        if (peak != null)
                            errors.Add((peak.Position - ion.MOverZ) / ion.MOverZ * 1e6);
                    }
                    double key = BinomialTail(ions.Count, errors.Count, randomMatch);
                    if (!scored.TryGetValue(key, out var list))
                        scored[key] = list = new List<PeptideSpectrumMatch>();
                    list.Add(new PeptideSpectrumMatch
                    {
                        Sequence = candidate.Peptide.Sequence,
                        NrIons = ions.Count,
                        MatchedIons = errors.Count,
                        MissedCleavages = candidate.Peptide.MissedCleavages,
                        ProteinReferences = candidate.Peptide.ProteinReferences,
                        Modifications = candidate.Modifications,
                        SlotMasses = candidate.SlotMasses,
                        Precursor = precursor,
                        AvgMassDiffPPM = errors.Count > 0 ? errors.Average() : 0
                    });
                }
            }
            int rank = 0;
            foreach (var entry in scored.Take(m_maxRank))
            {
                rank++;
                entry.Value.ForEach(m => m.MSAmandaRank = rank);
                results.Add(entry.Key, entry.Value);
            }
            return results;
        }

        /// <summary>The chance of matching at least k of n ions when each matches at random with chance p.</summary>
        private static double BinomialTail(int n, int k, double p)
        {
            double sum = 0, logChoose = 0;
            for (int j = 0; j <= n; j++)
            {
                if (j > 0)
                    logChoose += Math.Log(n - j + 1) - Math.Log(j);
                if (j >= k)
                    sum += Math.Exp(logChoose + j * Math.Log(p) + (n - j) * Math.Log(1 - p));
            }
            return Math.Min(1, sum);
        }

        private IEnumerable<AMassCentroid> MatchingPeaks(List<AMassCentroid> peaks, double mz)
        {
            double tolerance = m_ms2Tolerance.InDalton(mz);
            int lo = 0, hi = peaks.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (peaks[mid].Position < mz - tolerance) lo = mid + 1; else hi = mid;
            }
            for (int i = lo; i < peaks.Count && peaks[i].Position <= mz + tolerance; i++)
                yield return peaks[i];
        }

        private struct Ion
        {
            public char Series;
            public int Number;
            public double MOverZ;
            public bool IsLoss;
        }

        /// <summary>The singly charged fragment ions of the chosen series, with up to the given numbers of water and ammonia losses.</summary>
        private List<Ion> Fragments(byte[] sequence, double[] slotMasses, int waterLosses, int ammoniaLosses)
        {
            int length = sequence.Length;
            double total = slotMasses.Sum() + sequence.Sum(r => ChemicalUtils.ResidueMasses[(char)r]);
            double prefix = slotMasses[0];
            var ions = new List<Ion>();
            for (int i = 1; i < length; i++)
            {
                prefix += ChemicalUtils.ResidueMasses[(char)sequence[i - 1]] + slotMasses[i];
                double b = prefix + ChemicalUtils.Proton;
                double y = total - prefix + ChemicalUtils.Water + ChemicalUtils.Proton;
                if (m_ions.UseAIon) ions.Add(new Ion { Series = 'a', Number = i, MOverZ = b - ChemicalUtils.CarbonMonoxide });
                if (m_ions.UseBIon) ions.Add(new Ion { Series = 'b', Number = i, MOverZ = b });
                if (m_ions.UseCIon) ions.Add(new Ion { Series = 'c', Number = i, MOverZ = b + ChemicalUtils.Ammonia });
                if (m_ions.UseXIon) ions.Add(new Ion { Series = 'x', Number = length - i, MOverZ = y + ChemicalUtils.CarbonMonoxide - 2 * ChemicalUtils.Hydrogen });
                if (m_ions.UseYIon) ions.Add(new Ion { Series = 'y', Number = length - i, MOverZ = y });
                foreach (int hydrogens in m_ions.ZIonHydrogens)
                    ions.Add(new Ion { Series = 'z', Number = length - i, MOverZ = y - ChemicalUtils.Ammonia + hydrogens * ChemicalUtils.Hydrogen });
            }
            int count = ions.Count;
            for (int i = 0; i < count; i++)
            {
                for (int k = 1; k <= waterLosses; k++)
                    ions.Add(new Ion { Series = ions[i].Series, Number = ions[i].Number, MOverZ = ions[i].MOverZ - k * ChemicalUtils.Water, IsLoss = true });
                for (int k = 1; k <= ammoniaLosses; k++)
                    ions.Add(new Ion { Series = ions[i].Series, Number = ions[i].Number, MOverZ = ions[i].MOverZ - k * ChemicalUtils.Ammonia, IsLoss = true });
            }
            return ions;
        }

        #endregion

        #region Database

        private class Peptide
        {
            public byte[] Sequence;
            public int MissedCleavages;
            public bool StartsProtein;
            public Dictionary<string, Dictionary<int, List<int>>> ProteinReferences = new Dictionary<string, Dictionary<int, List<int>>>();
        }

        private class Candidate
        {
            public Peptide Peptide;
            public Modification[] Modifications;
            /// <summary>The mass that the modifications add at each slot.</summary>
            public double[] SlotMasses;
            public double Mass;
        }

        private static int LowerBound(List<Candidate> database, double mass)
        {
            int lo = 0, hi = database.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (database[mid].Mass < mass) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        /// <summary>Digests the files, varies the peptides by the modifications and sorts the candidates by mass.</summary>
        private List<Candidate> LoadDatabases(Func<FastaDBFile, AFastaFile> pick)
        {
            var peptides = new Dictionary<string, Peptide>();
            foreach (AFastaFile file in m_fastaFiles.Select(pick).Where(f => f != null))
            {
                var proteins = FastaReader.Read(file.FullPath);
                for (int id = 1; id <= proteins.Count; id++)
                {
                    foreach (var (start, end, missed) in Digest(proteins[id - 1].Sequence))
                    {
                        string sequence = proteins[id - 1].Sequence.Substring(start, end - start);
                        if (!sequence.All(ChemicalUtils.ResidueMasses.ContainsKey))
                            continue;
                        if (!peptides.TryGetValue(sequence, out Peptide peptide))
                            peptides[sequence] = peptide = new Peptide { Sequence = Encoding.ASCII.GetBytes(sequence), MissedCleavages = missed };
                        peptide.StartsProtein |= start == 0;
                        if (!peptide.ProteinReferences.TryGetValue(file.NeatName, out var positions))
                            peptide.ProteinReferences[file.NeatName] = positions = new Dictionary<int, List<int>>();
                        if (!positions.TryGetValue(start, out var ids))
                            positions[start] = ids = new List<int>();
                        ids.Add(id);
                    }
                }
                Notify($"Read {file.NeatName}: {proteins.Count} proteins, {peptides.Count} peptides in all", false);
            }
            var candidates = new List<Candidate>();
            foreach (Peptide peptide in peptides.Values)
            {
                candidates.AddRange(Variants(peptide, peptide.Sequence.Sum(r => ChemicalUtils.ResidueMasses[(char)r]) + ChemicalUtils.Water));
            }
            return candidates.OrderBy(c => c.Mass).ToList();
        }

        /// <summary>
        /// Start, end and missed cleavages of each peptide of a protein. A cut lies after (Offset 1) or
        /// before (Offset 0) a cleavage site unless an inhibitor follows (precedes) it; 'X' is any residue.
        /// </summary>
        private IEnumerable<(int Start, int End, int Missed)> Digest(string protein)
        {
            bool Any(string residues, char residue) => residues.Contains('X') || residues.Contains(residue);
            string sites = m_enzyme.CleavageSites ?? "", inhibitors = m_enzyme.CleavageInhibitors ?? "";
            var cut = new bool[protein.Length + 1];
            for (int b = 1; b < protein.Length; b++)
            {
                char site = m_enzyme.Offset == 1 ? protein[b - 1] : protein[b], neighbour = m_enzyme.Offset == 1 ? protein[b] : protein[b - 1];
                cut[b] = Any(sites, site) && !(inhibitors.Length > 0 && Any(inhibitors, neighbour));
            }
            cut[0] = cut[protein.Length] = true;
            var specificity = sites.Length == 0 ? Enzyme.CLEAVAGE_SPECIFICITY.none : m_enzyme.Specificity;
            for (int start = 0; start < protein.Length; start++)
            {
                int missed = 0;
                for (int end = start + 1; end <= protein.Length; end++)
                {
                    if (end > start + 1 && cut[end - 1])
                        missed++;
                    if (missed > m_missedCleavages)
                        break;
                    bool ends = specificity == Enzyme.CLEAVAGE_SPECIFICITY.full ? cut[start] && cut[end]
                        : specificity == Enzyme.CLEAVAGE_SPECIFICITY.semi ? cut[start] || cut[end] : true;
                    if (end - start >= m_minimumPepLength && ends)
                        yield return (start, end, missed);
                }
            }
        }

        /// <summary>
        /// The modification slots of each variant of a peptide: static modifications everywhere they fit,
        /// and dynamic ones on up to MaxNoDynModifs slots, at most MaxNoModifs of one modification; a
        /// dynamic one on a slot with a static one adds to it and is the one the slot shows. A peptide
        /// with more than MaxNumberModSites sites for one dynamic modification is not varied.
        /// </summary>
        private IEnumerable<Candidate> Variants(Peptide peptide, double unmodifiedMass)
        {
            string sequence = Encoding.ASCII.GetString(peptide.Sequence);
            int last = sequence.Length + 1;
            bool Fits(Modification m, int slot) =>
                slot == 0 ? m.NTerminal && (!m.Protein || peptide.StartsProtein) && m.Fits(sequence[0])
                : slot == last ? m.CTerminal && m.Fits(sequence[sequence.Length - 1])
                : !m.NTerminal && !m.CTerminal && m.AminoAcid == sequence[slot - 1];
            var statics = new Modification[last + 1];
            var options = new List<Modification>[last + 1];
            for (int slot = 0; slot <= last; slot++)
            {
                statics[slot] = m_modifications.FirstOrDefault(m => m.Fixed && Fits(m, slot));
                options[slot] = m_modifications.Where(m => !m.Fixed && Fits(m, slot)).ToList();
            }
            if (m_maxNumberModSites > 0 && options.SelectMany(o => o).GroupBy(m => m).Any(g => g.Count() > m_maxNumberModSites))
                options = options.Select(o => new List<Modification>()).ToArray();
            var dynamics = new List<Modification[]>();
            Vary(new Modification[last + 1], options, 0, 0, new Dictionary<string, int>(), dynamics);
            foreach (Modification[] dynamic in dynamics)
            {
                var masses = statics.Select((m, slot) => (m?.MonoisotopicMass ?? 0) + (dynamic[slot]?.MonoisotopicMass ?? 0)).ToArray();
                yield return new Candidate
                {
                    Peptide = peptide, Modifications = statics.Select((m, slot) => dynamic[slot] ?? m).ToArray(),
                    SlotMasses = masses, Mass = unmodifiedMass + masses.Sum()
                };
            }
        }

        private void Vary(Modification[] slots, List<Modification>[] options, int slot, int used, Dictionary<string, int> perModification, List<Modification[]> variants)
        {
            if (slot == slots.Length)
            {
                variants.Add((Modification[])slots.Clone());
                return;
            }
            Vary(slots, options, slot + 1, used, perModification, variants);
            if (used >= m_maxNoDynModifs)
                return;
            foreach (Modification modification in options[slot])
            {
                perModification.TryGetValue(modification.Title, out int count);
                if (count >= m_maxNoModifs)
                    continue;
                slots[slot] = modification;
                perModification[modification.Title] = count + 1;
                Vary(slots, options, slot + 1, used + 1, perModification, variants);
                perModification[modification.Title] = count;
                slots[slot] = null;
            }
        }

        #endregion
    }
}
