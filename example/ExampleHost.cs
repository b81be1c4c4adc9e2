// The host's part, as the example does it: it builds a workflow around the node, hands the node its
// parameters, services, sinks and spectra, and reads back what the node sends and writes.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.ProcessingNodeScores;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;

namespace ProteomeDiscoverer.MSAmanda.Example
{
    /// <summary>A parameter line with an unknown name or a value its parameter refuses.</summary>
    public class ParameterException : Exception
    {
        public ParameterException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    /// <summary>A peptide match as the node sent it.</summary>
    public class Match
    {
        public int SpectrumID { get; set; }
        public bool Decoy { get; set; }
        public PeptideHit Hit { get; set; }
    }

    /// <summary>The validator node of the workflow: it only takes the node's last event.</summary>
    public class ValidatorNode : IResultValidationSink, IProcessingNode
    {
        /// <summary>
        /// Must equal the number of the validator's entry in the workflow tree, which the
        /// constructor also takes from ValidatorNumber.
        /// </summary>
        public int ProcessingNodeNumber => ExampleHost.ValidatorNumber;
        public bool AllSent { get; private set; }

        /// <summary>
        /// Set when the node raises its last event toward the validation sink that the constructor
        /// hands it through SetResultValidationSink.
        /// </summary>
        public void OnAllPeptidesAssignmentsSent(object sender, EventArgs eventArgs) => AllSent = true;
    }

    /// <summary>
    /// Collects what the node sends into Matches, turning target and decoy assignments alike into
    /// Match rows. The constructor builds a three-node workflow tree (spectrum selector 0, node 1,
    /// validator 2), gives the node its parameters, services, score and sinks, and reads the FASTA
    /// file so that protein IDs can be turned back into accessions. Call Search next, then the line
    /// methods: MatchLines, ProteinScoreLines and FilterLines read Matches and the services that
    /// Search filled.
    /// </summary>
    public class ExampleHost : IPeptideAssignmentsSink
    {
        /// <summary>
        /// These numbers name the tree entries, and the node's own number also serves as its
        /// ProcessingNodeID.
        /// </summary>
        public const int SpectrumSelectorNumber = 0, NodeNumber = 1, ValidatorNumber = 2;
        /// <summary>Parameter file lines that belong to the validator and to the score filter, not to the node.</summary>
        public const string PerformDecoySearch = "PerformDecoySearch", ScoreThreshold = "ScoreThreshold";
        /// <summary>
        /// Shared by every host, and raised with Interlocked so each host's node gets its own
        /// WorkflowID even when hosts are built on several threads; the first host gets 1.
        /// </summary>
        private static int s_lastWorkflowId;
        /// <summary>
        /// Kept in FASTA order, so protein ID n (counted from 1) is at index n - 1, as Accession
        /// and ProteinScoreLines expect.
        /// </summary>
        private readonly List<(string Accession, string Sequence)> m_proteins = new List<(string, string)>();

        public ExampleHost(string fastaPath, IDictionary<string, string> values)
        {
            // The names of these fields are the only names, besides the two host-level ones, that
            // a parameter file may use.
            var fields = typeof(AmandaPeptideIdentifier).GetFields().Where(f => f.GetCustomAttribute<ParameterInfoAttribute>() != null).ToList();
            // The comparison is ordinal and case-sensitive, so a name that differs from a field
            // only in letter case is reported as unknown.
            string unknown = values.Keys.FirstOrDefault(k => k != PerformDecoySearch && k != ScoreThreshold && fields.All(f => f.Name != k));
            if (unknown != null)
                throw new ParameterException($"Unknown parameter '{unknown}'.");
            // Works on a copy, so the caller's dictionary, which Program later passes to
            // FilterLines, keeps its own content; the command-line FASTA path always replaces any
            // FastaDatabase value read from the file.
            values = new Dictionary<string, string>(values) { ["FastaDatabase"] = fastaPath };

            // Decoy search is on unless the file says otherwise; this parameter goes into the
            // validator's entry of the tree, not into the node's parameters.
            var decoySearch = new BooleanParameter
            {
                Name = PerformDecoySearch, IntendedPurpose = ParameterPurpose.PeptideValidationPerformDecoySearch,
                PurposeDetails = "PeptideValidationPurpose/PerformDecoySearch", Value = true
            };
            // A value that the parameter refuses surfaces here as a ParameterException.
            if (values.TryGetValue(PerformDecoySearch, out string decoyValue))
                ReadValue(decoySearch, decoyValue);
            var tree = Workflow.WorkflowTree;
            tree.ProcessingNodes.Add(new ProcessingNodeInfo { DisplayName = "Spectrum Selector", ProcessingNodeNumber = SpectrumSelectorNumber });
            // The node's tree entry gets parameter objects from a separate
            // AmandaPeptideIdentifier, so they are distinct from those given to Node at
            // SetParameters; ModificationNames reads this tree copy.
            tree.ProcessingNodes.Add(new ProcessingNodeInfo
            {
                DisplayName = typeof(AmandaPeptideIdentifier).GetCustomAttribute<ProcessingNodeAttribute>().DisplayName,
                ProcessingNodeNumber = NodeNumber, Parameters = CreateParameters(new AmandaPeptideIdentifier(), fields, values)
            });
            tree.ProcessingNodes.Add(new ProcessingNodeInfo
            {
                DisplayName = "Target Decoy PSM Validator", ProcessingNodeNumber = ValidatorNumber,
                Parameters = { [PerformDecoySearch] = decoySearch }
            });

            // The services are built on the workflow only after its tree holds all three entries,
            // and the node gets them before its parameters are set.
            Services = new ProcessingServiceSet(Workflow);
            Node.ProcessingServices = Services;
            Node.WorkflowID = Interlocked.Increment(ref s_lastWorkflowId);
            Node.ProcessingNodeNumber = NodeNumber;
            Node.ProcessingNodeID = NodeNumber;
            // Both handlers are attached before any spectra are sent, so messages and the finished
            // signal raised during Search are not lost.
            Node.ProcessingMessageSent += (sender, message) => Messages.Add(message);
            Node.ProcessingFinished += (sender, args) => Finished = true;
            Node.SetParameters(CreateParameters(Node, fields, values));
            // Single requires exactly one [ScoreInfo] field on the node and throws
            // InvalidOperationException otherwise; its ScoreID is what the ScoreID property later
            // reads back.
            var score = typeof(AmandaPeptideIdentifier).GetFields().Single(f => f.GetCustomAttribute<ScoreInfoAttribute>() != null);
            Node.Scores = new Dictionary<string, ProcessingNodeScoreInfo>
            {
                [score.Name] = new ProcessingNodeScoreInfo { ScoreID = score.GetCustomAttribute<ScoreInfoAttribute>().ScoreID }
            };
            // The host receives target and decoy assignment collections, while the validator only
            // receives the final all-sent event.
            Node.AddPeptideAssignmentsSink(this);
            Node.SetResultValidationSink(Validator);

            // A header line starts a protein whose accession is the text after '>' up to the first
            // space; each later line is trimmed and appended to that protein's sequence. For
            // example, ">P1 desc", "MKA", "GR" gives ("P1", "MKAGR"). Lines before the first
            // header are dropped.
            foreach (string line in File.ReadLines(fastaPath))
            {
                if (line.StartsWith(">"))
                    m_proteins.Add((line.Substring(1).Split(' ')[0], ""));
                else if (m_proteins.Count > 0)
                    m_proteins[m_proteins.Count - 1] = (m_proteins[m_proteins.Count - 1].Accession, m_proteins[m_proteins.Count - 1].Sequence + line.Trim());
            }
        }

        public Workflow Workflow { get; } = new Workflow();
        public ProcessingServiceSet Services { get; }
        public AmandaPeptideIdentifier Node { get; } = new AmandaPeptideIdentifier();
        public ValidatorNode Validator { get; } = new ValidatorNode();
        public List<string> Messages { get; } = new List<string>();
        /// <summary>
        /// Filled by Add while Search runs, in the order the node sends its collections.
        /// </summary>
        public List<Match> Matches { get; } = new List<Match>();
        public bool Finished { get; private set; }

        /// <summary>Gives each [ParameterInfo] field of the node a parameter named after it, valued from the file or the attribute's default.</summary>
        private static Dictionary<string, ProcessingNodeParameter> CreateParameters(AmandaPeptideIdentifier node, List<FieldInfo> fields, IDictionary<string, string> values)
        {
            // Fills the node's parameter fields first; a field that is still null afterwards gets
            // a new instance of its declared type.
            node.CreateParameterInstances();
            var parameters = new Dictionary<string, ProcessingNodeParameter>();
            foreach (FieldInfo field in fields)
            {
                var info = field.GetCustomAttribute<ParameterInfoAttribute>();
                var parameter = (ProcessingNodeParameter)(field.GetValue(node) ?? Activator.CreateInstance(field.FieldType));
                parameter.Name = field.Name;
                parameter.DisplayName = info.DisplayName;
                parameter.IntendedPurpose = info.IntendedPurpose;
                parameter.PurposeDetails = info.PurposeDetails;
                if (parameter is IntegerParameter integer)
                {
                    // A bound missing from the attribute leaves the full int range open; a
                    // malformed bound throws an unwrapped FormatException.
                    integer.MinValue = info.MinimumValue == null ? int.MinValue : int.Parse(info.MinimumValue, CultureInfo.InvariantCulture);
                    integer.MaxValue = info.MaximumValue == null ? int.MaxValue : int.Parse(info.MaximumValue, CultureInfo.InvariantCulture);
                }
                if (parameter is DoubleParameter real)
                {
                    real.MinValue = info.MinimumValue == null ? double.MinValue : double.Parse(info.MinimumValue, CultureInfo.InvariantCulture);
                    real.MaxValue = info.MaximumValue == null ? double.MaxValue : double.Parse(info.MaximumValue, CultureInfo.InvariantCulture);
                }
                // A value from the file wins over the attribute's default, and both go through
                // ValueFromXml.
                ReadValue(parameter, values.TryGetValue(field.Name, out string value) ? value : info.DefaultValue);
                parameters.Add(field.Name, parameter);
            }
            return parameters;
        }

        /// <summary>
        /// Only format, argument and overflow failures are rewrapped, with the parameter name and
        /// the rejected value; any other exception passes through unchanged.
        /// </summary>
        private static void ReadValue(ProcessingNodeParameter parameter, string value)
        {
            try
            {
                parameter.ValueFromXml(value);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                throw new ParameterException($"Parameter '{parameter.Name}' refuses the value '{value}': {e.Message}", e);
            }
        }

        /// <summary>Reads "Name = value" lines; blank lines and lines starting with # are passed over.</summary>
        public static Dictionary<string, string> ReadParameterFile(string path)
        {
            // A name given twice keeps its last value. The line is split at the first '=', so "A =
            // b=c" yields A = "b=c".
            var values = new Dictionary<string, string>();
            foreach (string line in File.ReadLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                int equals = line.IndexOf('=');
                if (equals < 0)
                    throw new ParameterException($"'{line}' is not a 'Name = value' line.");
                values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return values;
        }

        /// <summary>
        /// Reads the spectra of an MGF file, numbered 1, 2, … in file order. A PRECURSORPEAKS=mz intensity charge;…
        /// line adds MS1 peaks to the precursor's isotope cluster beside the precursor peak.
        /// </summary>
        public static List<MassSpectrum> ReadMgf(string path)
        {
            // These three hold the spectrum being read between BEGIN IONS and END IONS; the
            // precursor centroid and its cluster peaks are joined to the spectrum only at END
            // IONS.
            var spectra = new List<MassSpectrum>();
            MassSpectrum spectrum = null;
            MassCentroid precursor = null;
            var clusterPeaks = new List<MassCentroid>();
            foreach (string line in File.ReadLines(path).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                // The whitespace-split fields are used only for peak lines.
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (line == "BEGIN IONS")
                {
                    spectrum = new MassSpectrum();
                    // IDs follow file order from 1, and Search and Scan rely on them to find the
                    // spectrum again.
                    spectrum.Header.SpectrumID = spectra.Count + 1;
                    precursor = new MassCentroid();
                    clusterPeaks.Clear();
                }
                else if (line == "END IONS")
                {
                    // Without a SCANS line, the scan number defaults to the spectrum ID, so Scan
                    // always finds a first entry.
                    if (spectrum.Header.ScanNumbers.Count == 0)
                        spectrum.Header.ScanNumbers.Add(spectrum.Header.SpectrumID);
                    // The charge is taken at END IONS, so CHARGE may come before or after PEPMASS
                    // in the block.
                    precursor.Charge = spectrum.Precursor.Charge;
                    spectrum.Precursor.MonoisotopicPeakCentroids.Add(precursor);
                    // The precursor peak comes first in the isotope cluster, followed by any
                    // PRECURSORPEAKS entries.
                    spectrum.Precursor.IsotopeClusterPeakCentroids.Add(precursor);
                    spectrum.Precursor.IsotopeClusterPeakCentroids.AddRange(clusterPeaks);
                    spectra.Add(spectrum);
                }
                else if (line.StartsWith("PEPMASS="))
                {
                    string[] values = line.Substring(8).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    precursor.Position = Number(values[0]);
                    // The intensity is optional in PEPMASS and is 0 when absent.
                    precursor.Intensity = values.Length > 1 ? Number(values[1]) : 0;
                }
                else if (line.StartsWith("CHARGE="))
                    spectrum.Precursor.Charge = int.Parse(line.Substring(7).TrimEnd('+'), CultureInfo.InvariantCulture);
                else if (line.StartsWith("SCANS="))
                    spectrum.Header.ScanNumbers.Add(int.Parse(line.Substring(6), CultureInfo.InvariantCulture));
                else if (line.StartsWith("PRECURSORPEAKS="))
                {
                    // Peaks are separated by ';' and each needs m/z, intensity and charge, so
                    // "500.1 1000 2;501.1 800 2" adds two peaks of charge 2; the charge is
                    // truncated to an int.
                    foreach (string[] peak in line.Substring(15).Split(';').Select(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                        clusterPeaks.Add(new MassCentroid { Position = Number(peak[0]), Intensity = Number(peak[1]), Charge = (int)Number(peak[2]) });
                }
                else if (spectrum != null && char.IsDigit(line[0]) && parts.Length >= 2)
                    spectrum.PeakCentroids.Add(new MassCentroid { Position = Number(parts[0]), Intensity = Number(parts[1]) });
            }
            return spectra;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark whatever the machine's locale.
        /// </summary>
        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>Stores the spectra as the host does, sends them to the node in batches and ends the search.</summary>
        public void Search(IList<MassSpectrum> spectra, int batchSize = 100)
        {
            // All spectra are persisted before the first batch is sent; Scan later reads them back
            // from the same service.
            var all = new MassSpectrumCollection();
            all.AddRange(spectra);
            Services.SpectrumProcessingService.PersistSpectra(Node, all, true, true);
            // batchSize must be positive. With 250 spectra and the default of 100, the node gets
            // spectra 0–99, 100–199 and 200–249.
            for (int start = 0; start < spectra.Count; start += batchSize)
            {
                var batch = new MassSpectrumCollection();
                batch.AddRange(spectra.Skip(start).Take(batchSize));
                Node.OnSpectraSent(this, batch);
            }
            // This last event is raised only after every batch has been sent.
            Node.OnAllSpectraSent(this, EventArgs.Empty);
        }

        /// <summary>
        /// isFinal is ignored, and every collection is appended as target matches.
        /// </summary>
        public void OnPeptideAssignemtsSent(object sender, PeptideAssignmentsCollection assignments, bool isFinal) => Add(assignments, false);

        public void OnDecoyPeptideAssignmentsSent(object sender, PeptideAssignmentsCollection assignments, bool isFinal) => Add(assignments, true);

        public void OnAllPeptidesAssignmentsSent(object sender, EventArgs eventArgs)
        {
        }

        /// <summary>
        /// Produces one Match per peptide entry, keeping the spectrum ID of the assignment the
        /// entry came in.
        /// </summary>
        private void Add(PeptideAssignmentsCollection assignments, bool decoy)
        {
            foreach (PeptideAssignments assignment in assignments)
                Matches.AddRange(assignment.PeptideEntries.Select(hit => new Match { SpectrumID = assignment.SpectrumID, Decoy = decoy, Hit = hit }));
        }

        /// <summary>
        /// This is the single score registered in the constructor; Single throws if Scores holds
        /// anything other than one entry.
        /// </summary>
        public Guid ScoreID => Node.Scores.Values.Single().ScoreID;

        /// <summary>The value that the node wrote for a match into the custom data field of that name, if any.</summary>
        public double? CustomValue(Match match, string fieldName)
        {
            // Target and decoy matches have separate fields, chosen by the match's Decoy flag;
            // values are keyed by PeptideID, and the result is null when either the field or the
            // value is missing.
            var field = Services.CustomDataService.Fields.FirstOrDefault(f => f.Name == fieldName && f.Target == (match.Decoy ? CustomDataTarget.PeptideMatchDecoy : CustomDataTarget.PeptideMatch));
            return field != null && field.Values.TryGetValue(match.Hit.PeptideID, out double value) ? value : (double?)null;
        }

        /// <summary>"Oxidation@M4" for a residue modification, "Acetyl@N-Term" for a terminal one.</summary>
        public List<string> ModificationNames(Match match)
        {
            // Maps modification ID to abbreviation from the tree's modification parameters;
            // GroupBy keeps the first abbreviation when several parameters carry the same
            // modification.
            var names = Workflow.WorkflowTree.GetNodeByProcessingNodeNumber(NodeNumber).Parameters.Values
                .Select(p => (p as ModificationParameter)?.Modification ?? (p as PeptideTerminusModificationParameter)?.Modification)
                .Where(m => m != null).GroupBy(m => m.ID).ToDictionary(g => g.Key, g => g.First().Abbreviation);
            // Only these three positions have a name; a terminal modification at any other
            // PositionType makes the lookup throw KeyNotFoundException.
            var terminus = new Dictionary<PositionType, string>
            {
                { PositionType.Any_N_Terminus, "N-Term" }, { PositionType.Protein_N_Terminus, "Protein N-Term" }, { PositionType.Any_C_Terminus, "C-Term" }
            };
            // Terminal modifications are listed first. Residue positions are 0-based, so a
            // modification at Position 3 of "PEPMK" reads "…@M4".
            return match.Hit.TerminalModifications.Select(m => $"{names[m.ModificationID]}@{terminus[m.PositionType]}")
                .Concat(match.Hit.Modifications.Select(m => $"{names[m.ModificationID]}@{match.Hit.Sequence[m.Position]}{m.Position + 1}")).ToList();
        }

        /// <summary>
        /// IDs count from 1, and decoy matches reuse the target protein's ID, only with "REV_" put
        /// in front of its accession.
        /// </summary>
        public string Accession(int proteinId, bool decoy) => (decoy ? "REV_" : "") + m_proteins[proteinId - 1].Accession;

        /// <summary>
        /// Returns the first scan number of the spectrum stored under this ID by PersistSpectra.
        /// </summary>
        public int Scan(int spectrumId) => Services.SpectrumProcessingService.Spectra[spectrumId].Header.ScanNumbers[0];

        /// <summary>One line a match: scan, spectrum ID, target or decoy, rank, score, sequence, modifications, proteins and custom data.</summary>
        public IEnumerable<string> MatchLines()
        {
            // Sorted by scan, then spectrum ID, then targets before decoys (false sorts before
            // true), then rank. The lines are built only when enumerated, so Search must have run
            // first.
            foreach (Match match in Matches.OrderBy(m => Scan(m.SpectrumID)).ThenBy(m => m.SpectrumID).ThenBy(m => m.Decoy).ThenBy(m => m.Hit.SearchEngineRank))
            {
                // Lists every custom field of the match's kind that holds a value for it,
                // formatted with the field's own format string.
                var custom = Services.CustomDataService.Fields
                    .Where(f => f.Target == (match.Decoy ? CustomDataTarget.PeptideMatchDecoy : CustomDataTarget.PeptideMatch) && f.Values.ContainsKey(match.Hit.PeptideID))
                    .Select(f => $"{f.Name}={f.Values[match.Hit.PeptideID].ToString(f.FormatString, CultureInfo.InvariantCulture)}");
                var modifications = ModificationNames(match);
                // Gives lines such as "scan 5 spectrum 3 target rank 1 score 42.17 PEPMK
                // [Oxidation@M4] proteins P1 | …", with the score read under ScoreID.
                yield return string.Format(CultureInfo.InvariantCulture, "scan {0} spectrum {1} {2} rank {3} score {4:F2} {5}{6} proteins {7} | {8}",
                    Scan(match.SpectrumID), match.SpectrumID, match.Decoy ? "decoy" : "target", match.Hit.SearchEngineRank, match.Hit.Scores[ScoreID],
                    match.Hit.Sequence, modifications.Count > 0 ? " [" + string.Join(", ", modifications) + "]" : "",
                    string.Join(",", match.Hit.ProteinIDs.Select(id => Accession(id, match.Decoy))), string.Join(" ", custom));
            }
        }

        /// <summary>Scores each protein that target matches name, as the host asks the node's protein score.</summary>
        public IEnumerable<string> ProteinScoreLines()
        {
            // The protein score is set up with the node's PeptideCutOffScore as its only XML
            // descriptor.
            var proteinScore = new PeptideIdentificationMainScore();
            proteinScore.Initialize(new ListDictionary
            {
                { ProcessingNodeScoreInitValues.XmlDescriptors, new Dictionary<string, string> { { "PeptideCutOffScore", Node.PeptideCutOffScore.ValueToString() } } }
            });
            // Takes target matches only, forms one (protein ID, match) pair for each protein a
            // match names, and groups the pairs by protein in ascending ID order.
            foreach (var protein in Matches.Where(m => !m.Decoy).SelectMany(m => m.Hit.ProteinIDs.Select(id => (id, m))).GroupBy(p => p.id).OrderBy(g => g.Key))
            {
                // Every match of the protein enters the score, whatever its rank.
                var peptides = protein.Select(p => new PeptideDataForProteinScoring { PeptideScore = p.m.Hit.Scores[ScoreID], SpectrumID = p.m.SpectrumID }).ToList();
                // When CalculateProteinScore returns false, the line says "not scored" and its
                // score output is not used.
                yield return proteinScore.CalculateProteinScore(m_proteins[protein.Key - 1].Sequence, protein.Key, peptides, out double score)
                    ? string.Format(CultureInfo.InvariantCulture, "protein {0} score {1:F2}", Accession(protein.Key, false), score)
                    : $"protein {Accession(protein.Key, false)} not scored";
            }
        }

        /// <summary>
        /// The Lazy wrapper configures log4net only once per process, capturing error-level events
        /// from the repository of the filter's assembly so that a failed load can be explained.
        /// </summary>
        private static readonly Lazy<log4net.Appender.MemoryAppender> FilterErrors = new Lazy<log4net.Appender.MemoryAppender>(() =>
        {
            var appender = new log4net.Appender.MemoryAppender { Threshold = log4net.Core.Level.Error };
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(ResultFilterBase).Assembly), appender);
            return appender;
        });

        /// <summary>Loads the score filter as the host does and tells for each target match whether it passes.</summary>
        public IEnumerable<string> FilterLines(IDictionary<string, string> values)
        {
            var info = typeof(AmandaScoreFilter).GetField(ScoreThreshold).GetCustomAttribute<ParameterInfoAttribute>();
            var settings = new FilterInfoSetXmlFilterInfo
            {
                Parameter = new[]
                {
                    new FilterInfoSetXmlFilterInfoParameter
                    {
                        ParameterName = ScoreThreshold, ParameterDisplayName = info.DisplayName,
                        ParameterValue = values.TryGetValue(ScoreThreshold, out string value) ? value : info.DefaultValue
                    }
                }
            };
            // Clearing first means only events from this load are reported.
            FilterErrors.Value.Clear();
            // The settings hold a single parameter, the threshold from the file or else the
            // attribute's default.
            ResultFilterLoadError loaded = AmandaScoreFilter.ReadParameters(settings, null, out Dictionary<string, ProcessingNodeParameter> parameters);
            if (loaded != ResultFilterLoadError.OK)
            {
                // PopAllEvents returns the captured events and removes them.
                string why = string.Join("; ", FilterErrors.Value.PopAllEvents().Select(e => e.RenderedMessage));
                yield return $"score filter could not be loaded ({loaded}): {why}";
                // After a failed load, the failure line is the only one given.
                yield break;
            }
            var filter = new AmandaScoreFilter(parameters);
            // Decoy matches are left out; lines are ordered by scan and then by rank.
            foreach (Match match in Matches.Where(m => !m.Decoy).OrderBy(m => Scan(m.SpectrumID)).ThenBy(m => m.Hit.SearchEngineRank))
            {
                bool passes = filter.IsPassingFilter(new PeptideItem(match.Hit.Scores, Node));
                // The threshold is printed as the loaded filter holds it, not as it was written in
                // the file.
                yield return string.Format(CultureInfo.InvariantCulture, "filter {0}: scan {1} {2} score {3:F2} {4}",
                    filter.ScoreThreshold.ValueToString(), Scan(match.SpectrumID), match.Hit.Sequence, match.Hit.Scores[ScoreID], passes ? "passes" : "filtered out");
            }
        }
    }
}
