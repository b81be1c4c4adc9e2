// Stand-in for the host program's data types (Thermo.Magellan.BL.Data and the namespaces beside it):
// attributes, peptide hits, custom data fields, result filters and protein scores, kept in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Proteomics;

namespace Thermo.Magellan.BL.Data
{
    public enum ParameterPurpose
    {
        None, InputFile, CleavageReagent, MassTolerancePrecursor, MassToleranceFragment, PeptideValidationPerformDecoySearch,
        StaticModification, StaticTerminalModification, DynamicModification, DynamicTerminalModification,
        PeptideValidationDefaultScoreThreshold, IonSeries
    }

    public enum ModificationType { STATIC, ALWAYS }

    public enum ScoreCategoryType { SingleScore }

    [AttributeUsage(AttributeTargets.Field)]
    public class ParameterInfoAttribute : Attribute
    {
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public ParameterPurpose IntendedPurpose { get; set; }
        public string PurposeDetails { get; set; }
        public bool ValueRequired { get; set; }
        public string DefaultValue { get; set; }
        public string MinimumValue { get; set; }
        public string MaximumValue { get; set; }
        public int Position { get; set; }
        public string Subset { get; set; }
        public bool IsHidden { get; set; }
        public bool IsAdvanced { get; set; }
        public bool IsConfig { get; set; }
        public int FirstValueBoxWidthHint { get; set; }
        public int LabelWidthHint { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ModificationParameterInfoAttribute : ParameterInfoAttribute
    {
        public ModificationType ModificationType { get; set; }
        public bool IsMultiSelect { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class ParameterGroupAttribute : Attribute
    {
        public string GroupName { get; set; }
        public bool IsDominant { get; set; }
        public bool IsValueUnique { get; set; }
        public bool IsControlledValueUnique { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ScoreInfoAttribute : Attribute
    {
        public ScoreInfoAttribute(string guid)
        {
            ScoreID = Guid.Parse(guid);
        }

        public Guid ScoreID { get; }
        public ScoreCategoryType Category { get; set; }
        public string FriendlyName { get; set; }
        public string Description { get; set; }
        public string FormatString { get; set; }
        public bool IsMainScore { get; set; }
        public bool Hidden { get; set; }
    }

    public class AminoAcid
    {
        public int ID { get; set; }
        public char OneLetterCode { get; set; }
    }

    public class AminoAcidRepository
    {
        /// <summary>The 20 residues, and last the entry that a terminal modification with no residue targets.</summary>
        internal static readonly AminoAcid[] All = "ACDEFGHIKLMNPQRSTVWYX".Select((c, i) => new AminoAcid { ID = i + 1, OneLetterCode = c }).ToArray();

        internal static AminoAcid AnyResidue => All[All.Length - 1];

        internal static AminoAcid ByLetter(string letter) =>
            All.FirstOrDefault(a => letter.Length == 1 && a.OneLetterCode == letter[0]) ?? throw new ArgumentException($"'{letter}' is not an amino acid.");

        public AminoAcid[] GetAllAminoAcids() => All.ToArray();
    }

    public enum PeptideHitConfidenceLevel { Unknown, Low, Medium, High }

    public class PeptideModification
    {
        public PeptideModification(int modificationId, int position)
        {
            ModificationID = modificationId;
            Position = position;
        }

        public int ModificationID { get; }
        public int Position { get; }
    }

    public class PeptideTerminalModification
    {
        public PeptideTerminalModification(int modificationId, PositionType positionType)
        {
            ModificationID = modificationId;
            PositionType = positionType;
        }

        public int ModificationID { get; }
        public PositionType PositionType { get; }
    }

    public class PeptideHit
    {
        public int PeptideID { get; set; }
        public string Sequence { get; set; }
        public int SearchEngineRank { get; set; }
        public PeptideHitConfidenceLevel Confidence { get; set; }
        public List<int> ProteinIDs { get; } = new List<int>();
        public List<PeptideModification> Modifications { get; } = new List<PeptideModification>();
        public List<PeptideTerminalModification> TerminalModifications { get; } = new List<PeptideTerminalModification>();
        public Dictionary<Guid, double> Scores { get; } = new Dictionary<Guid, double>();

        public void AddProteinID(int proteinId)
        {
            if (!ProteinIDs.Contains(proteinId))
                ProteinIDs.Add(proteinId);
        }

        public void AddModification(PeptideModification modification) => Modifications.Add(modification);

        public void AddTerminalModification(PeptideTerminalModification modification) => TerminalModifications.Add(modification);

        public void AddScore(Guid scoreId, double value) => Scores[scoreId] = value;
    }

    public class PeptideAssignments
    {
        public PeptideAssignments(int spectrumId, int numberOfCandidates, List<PeptideHit> peptideEntries)
        {
            SpectrumID = spectrumId;
            NumberOfCandidates = numberOfCandidates;
            PeptideEntries = peptideEntries;
        }

        public int SpectrumID { get; }
        public int NumberOfCandidates { get; }
        public List<PeptideHit> PeptideEntries { get; }
    }

    public class PeptideAssignmentsCollection : List<PeptideAssignments>
    {
    }

    public interface IFalseDiscoveryRatePeptideItem
    {
        IPeptideIdentifier PeptideIdentifier { get; }
    }

    public enum CustomDataTarget { PeptideMatch, PeptideMatchDecoy }
    public enum CustomDataType { Integer, Real }
    public enum CustomDataAccessMode { Read, ReadWrite }
    public enum DataVisibility { Hidden, Optional, Visible }
    public enum GroupVisibility { None }
    public enum PlotType { Color, Shape }

    public class CustomDataField
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public CustomDataTarget Target { get; set; }
        public string FormatString { get; set; }
        /// <summary>The values written so far, by peptide ID.</summary>
        public Dictionary<int, double> Values { get; } = new Dictionary<int, double>();
    }

    // Result filters

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationExtensionAttribute : Attribute
    {
        public ApplicationExtensionAttribute(string kind, string guid)
        {
        }

        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ResultFilterInfoAttribute : Attribute
    {
        public ResultFilterInfoAttribute(string guid)
        {
        }

        public string FriendlyName { get; set; }
        public int FilterVersion { get; set; }
        public string Description { get; set; }
        public string ApplyableNodes { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class FilterLoaderAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class FilterUpdaterAttribute : Attribute
    {
    }

    public enum ResultFilterLoadError { OK, Failed, NotLoadedBecauseOutdatedSetting }

    public class ProcessingNodeScoreDescriptor
    {
    }

    public abstract class ResultFilterBase
    {
        public static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(ResultFilterBase));

        public delegate void FillScoreDescriptorSelectionParameterDelegate(SelectionParameter<ProcessingNodeScoreDescriptor> parameter);
    }

    public abstract class PeptideItemFilter : ResultFilterBase
    {
        protected PeptideItemFilter(Dictionary<string, ProcessingNodeParameter> parameters)
        {
            SetParameters(parameters);
        }

        public abstract bool IsPassingFilter(ReportingData.PeptideItem peptideItem);

        public virtual void SetParameters(Dictionary<string, ProcessingNodeParameter> parameters)
        {
        }
    }

    public class FilterInfoSetXmlFilterInfoParameter
    {
        public string ParameterName { get; set; }
        public string ParameterDisplayName { get; set; }
        public string ParameterValue { get; set; }
    }

    public class FilterInfoSetXmlFilterInfo
    {
        public FilterInfoSetXmlFilterInfoParameter[] Parameter { get; set; }
    }
}

namespace Thermo.Magellan.BL.ReportingData
{
    /// <summary>A peptide match as the host's report holds it: its scores by score ID, and the node that found it.</summary>
    public class PeptideItem : Data.IFalseDiscoveryRatePeptideItem
    {
        private readonly IDictionary<Guid, double> m_scores;

        public PeptideItem(IDictionary<Guid, double> scores, IPeptideIdentifier peptideIdentifier)
        {
            m_scores = scores;
            PeptideIdentifier = peptideIdentifier;
        }

        public IPeptideIdentifier PeptideIdentifier { get; }

        public bool GetScore(Guid scoreId, out double score) => m_scores.TryGetValue(scoreId, out score);
    }
}

namespace Thermo.Magellan.BL.Data.ProcessingNodeScores
{
    public enum ProcessingNodeScoreInitValues { XmlDescriptors }

    public class PeptideDataForProteinScoring
    {
        public double PeptideScore { get; set; }
        public int SpectrumID { get; set; }
    }

    public class ProcessingNodeScoreInfo
    {
        public Guid ScoreID { get; set; }
    }

    public abstract class SummationScore
    {
        protected double m_cutOffScore;

        public abstract ProcessingNodeScoreInitValues[] InitParameters { get; }

        public abstract void Initialize(ListDictionary initParameters);

        public abstract bool CalculateProteinScore(string proteinSequence, int proteinId, IList<PeptideDataForProteinScoring> peptides, out double proteinScore);
    }
}
