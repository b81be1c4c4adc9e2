/*
 * Runs a peptide database search inside a host workflow: incoming mass spectra are buffered,
 * converted to the search engine's spectrum type and searched in packages, and the scored matches
 * are turned into host peptide hits with extra per-hit values. Parameters arrive through
 * SetParameters and CreateParameterInstances; the engine itself is built lazily on the first
 * spectrum batch from those parameters, the enzyme, the modification list and the FASTA files.
 * OnSpectraSent fills spectraToSearch and triggers PerformSearch once a package is full, and
 * OnAllSpectraSent searches the remainder and then notifies sinks. PerformSearch relies on
 * spectraToSearch staying filled until every result of the package is persisted, since cloning and
 * precursor lookups read from it. Target and decoy matches go through the same PersistResults
 * path, selected by a flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using MSAmanda.Core;
using MSAmanda.Utils;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.ProcessingNodeScores;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.DataLayer.DataAccess;
using Thermo.Magellan.MassSpec;
using ThermoPd = Thermo.Magellan;


namespace ProteomeDiscoverer.MSAmanda
{
    /// <summary>
    /// Registers the class as a workflow processing node; the GUID string identifies the node type
    /// to the host, and the version numbers and display name are what the host shows for it.
    /// </summary>
    [ProcessingNode("C00C9647-9A56-42AE-AC7F-FB2284197764",
                    Category = "Sequence Database Search",
                    DisplayName = "MS Amanda 2.0",
                    MainVersion = 2, MinorVersion = 15,
                    Description = "Perform a peptide identification search with MSAmanda.",
                    Visible = true)]
    [LegalInformation(
        LegalNotice =
            "(C) Alex Example, Blake Sample, Casey Demo, Drew Test, and Evan Placeholder\r\n  Example College\r\n  Sample Laboratory")]
    [LicenseFeature(Feature = "Discoverer_Base",
    Description = "Discoverer base license.")]

    public class AmandaPeptideIdentifier : ProcessingNode, ISpectrumSink, IDisplayInfo, IPeptideAssignmentsSource, IPeptideIdentifier,
        IResultValidationSource, INodeCreatesParameterInstances
    {
        /* ADDITIONAL ATTRIBUTES */
        private const int NotFoundInDatabaseID = -1;
        /// <summary>
        /// Workflow node found by display name when the engine is first built; its number is used
        /// to link the cloned second-search spectra to that node when they are persisted.
        /// </summary>
        private ProcessingNodeInfo spectrumSelectorNode;
        /// <summary>
        /// The single validation node attached through SetResultValidationSink; besides receiving
        /// the end-of-results event, its decoy-search parameter can override UseDecoyDatabase
        /// before the engine is built.
        /// </summary>
        private IResultValidationSink m_resultValidationSink;
        /// <summary>
        /// Score descriptors supplied from outside through the Scores property;
        /// AddScoresForPrecusor looks up the "AmandaScore" entry here to get the score ID for every
        /// hit.
        /// </summary>
        private Dictionary<string,Thermo.Magellan.BL.Data.ProcessingNodeScores.ProcessingNodeScoreInfo> m_scores;
        public static readonly string ProgressInfoTag = "PeptideIdentifierSearch";
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly List<IPeptideAssignmentsSink> m_peptideAssignmentSinkList = new List<IPeptideAssignmentsSink>();
        /// <summary>
        /// Running count of spectra received in OnSpectraSent, reset to zero when all spectra have
        /// been sent.
        /// </summary>
        private int m_numberOfSearchedSpectra = 0;
        /// <summary>
        /// Buffer of received spectra keyed by spectrum ID for the package being collected; a
        /// spectrum with an ID already present replaces the earlier one, and PerformSearch clears
        /// the buffer only after all results of the package are stored.
        /// </summary>
        private Dictionary<int, MassSpectrum> spectraToSearch { get; set; }
        private ArrayList m_observerList = new ArrayList();
        /// <summary>
        /// Package size threshold; -1 means no batch has arrived yet, and OnSpectraSent uses that
        /// value both to log the start message once and to copy SpectraAtOnce into it.
        /// </summary>
        private int maxNumberSpectra = -1;
        /// <summary>
        /// FASTA target/decoy pairs handed to the engine; built in InitializeMSAmandaEngine and
        /// dropped again in OnAllSpectraSent.
        /// </summary>
        private List<FastaDBFile> fastaToSearch = null;
        /// <summary>
        /// Holds the ion-series options and the currently selected instrument setting; SetIons
        /// fills it and InitializeMSAmandaEngine reads CurrentInstrumentSetting from it for the
        /// engine.
        /// </summary>
        ChemicalData chemicalData = new ChemicalData();
        /// <summary>
        /// Search engine instance; null until the first batch in OnSpectraSent, where a null value
        /// is the signal to build it, and set back to null after the final search.
        /// </summary>
        MSAmandaEngine myMSAmandaEngine = null;


        /* PARAMETERS */
        #region PARAMETERS
        [ParameterInfo(Category = "1. Input Data", DisplayName = "Protein Database",
                       Description = "The sequence database to be searched.",
                       IntendedPurpose = ParameterPurpose.InputFile, ValueRequired = true, Position = 1)]
        public FastaFileParameter FastaDatabase;


        /// <summary>
        /// The chosen enzyme's cleavage specificity decides which of several mappings parseEnzyme
        /// applies when building the engine's enzyme.
        /// </summary>
        [ParameterInfo(Category = "1. Input Data", DisplayName = "Enzyme Name", Description = "The reagent used for protein digestion.",
                       IntendedPurpose = ParameterPurpose.CleavageReagent, ValueRequired = true,
                       DefaultValue = "Trypsin (Full)", Position = 2)]
        public EnzymeParameter Enzyme;

        /// <summary>
        /// Passed to the engine as the allowed number of missed cleavages, bounded by the attribute
        /// to 0..5.
        /// </summary>
        [ParameterInfo(Category = "1. Input Data", DisplayName = "Missed Cleavages",
                       Description = "The number of missed cleavages that shall be considered", ValueRequired = true,
                       DefaultValue = "2", MaximumValue = "5",
                       MinimumValue = "0",
                       Position = 3)]
        public IntegerParameter MissedCleavages;

        /// <summary>
        /// Converted through ToleranceHelper.ToTolerance before being given to the engine; the
        /// subset allows either Da or ppm units.
        /// </summary>
        [ParameterInfo(Category = "1. Input Data",
                       DisplayName = "MS1 tolerance", Description = "MS1 mass tolerance.",
                       IntendedPurpose = ParameterPurpose.MassTolerancePrecursor, ValueRequired = true,
                       DefaultValue = "5 ppm", Subset = "Da|ppm", Position = 4)]
        public MassToleranceParameter MS1Tolerance;

        [ParameterInfo(Category = "1. Input Data",
                       DisplayName = "MS2 tolerance", Description = "MS2 mass tolerance.",
                       IntendedPurpose = ParameterPurpose.MassToleranceFragment, ValueRequired = true,
                       DefaultValue = "0.02 Da", Subset = "Da|ppm", Position = 5)]
        public MassToleranceParameter MS2Tolerance;

        /// <summary>
        /// Hidden from the user; when a validation node is attached, GetDecoyDatabaseSearchRequired
        /// may overwrite this value with the validator's own decoy setting and write it back to the
        /// workflow. Its final value controls whether a decoy FASTA is generated and whether decoy
        /// results are persisted.
        /// </summary>
        [ParameterInfo(Category = "1. Input Data",
                       DisplayName = "Search Against Decoy Database", Description = "Specifies whether an automatic search against a decoy database for determination of false discovery rates should be done.",
                       DefaultValue = "true",
                       IntendedPurpose = ParameterPurpose.PeptideValidationPerformDecoySearch,
                       PurposeDetails = "PeptideValidationPurpose/PerformDecoySearch", Position = 6,
                       IsHidden = true)]
        public BooleanParameter UseDecoyDatabase;
		
		/// <summary>
		/// The three static residue modifications are added first in ParseModifications, so every
		/// residue they name is recorded as fixed before any dynamic modification is considered.
		/// </summary>
		[ModificationParameterInfo(Category = "2. Static Modifications", DisplayName = "1. Static Modification",
                                   Description = "Select any known or suspected modification. Static modifications are applied universally, to every instance of the specified residue(s) or terminus. ", ModificationType = ModificationType.STATIC,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.StaticModification,
                                   Position = 1)]
        [ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatMod_1;
		
		[ModificationParameterInfo(Category = "2. Static Modifications", DisplayName = "2. Static Modification",
                                   Description = "Select any known or suspected modification. Static modifications are applied universally, to every instance of the specified residue(s) or terminus. ", ModificationType = ModificationType.STATIC,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.StaticModification,
                                   Position = 2)]
        [ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatMod_2;
		
		[ModificationParameterInfo(Category = "2. Static Modifications", DisplayName = "3. Static Modification",
                                   Description = "Select any known or suspected modification. Static modifications are applied universally, to every instance of the specified residue(s) or terminus. ", ModificationType = ModificationType.STATIC,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.StaticModification,
                                   Position = 3)]
        [ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatMod_3;

        /// <summary>
        /// A valid static peptide N-terminal modification suppresses the static protein N-terminal
        /// one, the dynamic peptide N-terminal one and both dynamic protein N-terminal ones in
        /// ParseModifications.
        /// </summary>
        [ModificationParameterInfo(Category = "2. Static Modifications", DisplayName = "Static Peptide N-Terminal Modification",
                                   Description = "Select any known or suspected peptide n-terminal modification. Static modifications are applied universally, to every instance of the specified terminus. ", Position = 4,
                                   ModificationType = ModificationType.STATIC, IntendedPurpose = ParameterPurpose.StaticTerminalModification,
                                   Subset = "Any_N_Terminus")]
        [ParameterGroup(GroupName = "NTerminalModifications", IsDominant = true, IsValueUnique = true, IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public PeptideTerminusModificationParameter StatNMod;

        /// <summary>
        /// A valid static C-terminal modification suppresses DynCMod in ParseModifications.
        /// </summary>
        [ModificationParameterInfo(Category = "2. Static Modifications", DisplayName = "Static Peptide C-Terminal Modification",
                                   Description = "Select any known or suspected c-terminal modification. Static modifications are applied universally, to every instance of the specified terminus. ", ModificationType = ModificationType.STATIC,
                                   Subset = "Any_C_Terminus", IntendedPurpose = ParameterPurpose.StaticTerminalModification,
                                   Position = 5)]
        [ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public PeptideTerminusModificationParameter StatCMod;

        /// <summary>
        /// Although declared with the ALWAYS modification type, ParseModifications passes this one
        /// to the engine as fixed and protein-terminal, and only when no valid StatNMod exists.
        /// </summary>
        [ModificationParameterInfo(Category = "2. Static Modifications", DisplayName = "Static Protein N-Terminal Modification",
                                   Description = "Select any known or suspected protein n-terminal modification. Static modifications are applied universally, to every instance of the specified terminus. ", Position = 6,
                                   ModificationType = ModificationType.ALWAYS, Subset = "Protein_N_Terminus", IntendedPurpose = ParameterPurpose.DynamicTerminalModification)]
        [ParameterGroup(GroupName = "Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "NTerminalModifications", IsDominant = true, IsValueUnique = true)]
        public PeptideTerminusModificationParameter StatNModProtein;

        /// <summary>
        /// Dynamic residue modifications 1 to 20 are each passed to AddNonTerminalModification as
        /// non-fixed; any residue already fixed by a static modification is skipped for them.
        /// </summary>
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "1. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 1)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_1;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "2. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 2)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_2;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "3. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 3)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_3;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "4. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 4, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_4;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "5. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 5, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_5;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "6. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 6, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_6;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "7. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 7, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_7;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "8. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 8, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_8;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "9. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 9, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_9;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "10. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 10, IsHidden = false, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_10;
        

        /// <summary>
        /// Hidden from the user; when a hit's N-terminal slot carries a modification whose title
        /// matches this abbreviation, and none of the dynamic N-terminal ones matched first, the
        /// hit receives it as a terminal modification.
        /// </summary>
        [ModificationParameterInfo(Category = "2. Static Modifications", DisplayName = "Semi-Static Peptide N-Terminal Modification",
                                   Description = "Select any known or suspected peptide n-terminal modification. Static modifications are applied universally, to every instance of the specified terminus. ", Position = 7,
                                   ModificationType = ModificationType.ALWAYS, IntendedPurpose = ParameterPurpose.DynamicTerminalModification, Subset = "Any_N_Terminus", IsHidden = true)]
        [ParameterGroup(GroupName = "NTerminalModifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public PeptideTerminusModificationParameter SemiStatNMod;

        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "11. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 11, IsHidden = false, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_11;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "12. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 12, IsHidden = false, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_12;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "13. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 13, IsHidden = false, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_13;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "14. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 14, IsHidden = false, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_14;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "15. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 15, IsHidden = false, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_15;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "16. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 16, IsHidden = false, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_16;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "17. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 17, IsHidden = false, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_17;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "18. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 18, IsHidden = false, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_18;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "19. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 19, IsHidden = false, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_19;
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "20. Dynamic Modification",
                                   Description = "Select any dynamic modification.", ModificationType = ModificationType.ALWAYS,
                                   IsMultiSelect = true, IntendedPurpose = ParameterPurpose.DynamicModification,
                                   Position = 20, IsHidden = false, IsAdvanced = true)] [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_20;

        /// <summary>
        /// Passed to the engine only when no valid static peptide N-terminal modification exists;
        /// matched back onto hits by comparing the engine's N-terminal modification title with this
        /// abbreviation.
        /// </summary>
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "21. Dynamic Peptide N-Terminal Modification",
                                   Description = "Select any dynamic peptide n-terminal dynamic modification.",
                                   ModificationType = ModificationType.ALWAYS, 
                                   IntendedPurpose = ParameterPurpose.DynamicTerminalModification,
                                   Subset = "Any_N_Terminus", Position = 21)]
        [ParameterGroup(GroupName = "NTerminalModifications", IsValueUnique = true, IsControlledValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public PeptideTerminusModificationParameter DynNMod;

        /// <summary>
        /// Passed to the engine only when no valid static C-terminal modification exists; matched
        /// on hits through the last slot of the modification array.
        /// </summary>
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "22. Dynamic Peptide C-Terminal Modification",
                                   Description = "Select any dynamic peptide c-terminal dynamic modification.", 
                                   ModificationType = ModificationType.ALWAYS,
                                   IntendedPurpose = ParameterPurpose.DynamicTerminalModification,
                                   Subset = "Any_C_Terminus", Position = 22)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public PeptideTerminusModificationParameter DynCMod;

        /// <summary>
        /// Both dynamic protein N-terminal modifications are passed only when neither a static
        /// peptide nor a static protein N-terminal modification is valid.
        /// </summary>
        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "23. Dynamic Protein N-Terminal Modification",
                                   Description = "Select any dynamic protein n-terminal dynamic modification.", Position = 23,
                                   ModificationType = ModificationType.ALWAYS, IntendedPurpose = ParameterPurpose.DynamicTerminalModification,
                                   Subset = "Protein_N_Terminus")]
        [ParameterGroup(GroupName = "NTerminalModifications", IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public PeptideTerminusModificationParameter DynNModProtein1;

        [ModificationParameterInfo(Category = "3. Dynamic Modifications", DisplayName = "24. Dynamic Protein N-Terminal Modification",
                                   Description = "Select any dynamic protein n-terminal dynamic modification.", Position = 24, IsAdvanced = true,
                                   ModificationType = ModificationType.ALWAYS, IntendedPurpose = ParameterPurpose.DynamicTerminalModification,
                                   Subset = "Protein_N_Terminus")]
        [ParameterGroup(GroupName = "NTerminalModifications", IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public PeptideTerminusModificationParameter DynNModProtein2;

        /// <summary>
        /// This and the following integer limits go straight into the engine constructor; the
        /// attribute ranges (for example 0..10 here) are the only bounds applied in this class.
        /// </summary>
        [ParameterInfo(Category = "4. Additional Settings", DisplayName = "Max No. of same modifs",
                       Description = "Maximum number of occurrences of a modification on a peptide.", ValueRequired = true,
                       DefaultValue = "3", MinimumValue = "0",
                       MaximumValue = "10",
                       Position = 1, IsAdvanced = true)]
        public IntegerParameter MaxNoModifs;

        [ParameterInfo(Category = "4. Additional Settings", DisplayName = "Max No. of dynamic modifs",
                       Description = "Maximum number of dynamic modifications per peptide.", ValueRequired = true,
                       DefaultValue = "4", MaximumValue = "10",
                       MinimumValue = "0",
                       Position = 2, IsAdvanced = true)]
        public IntegerParameter MaxNoDynModifs;

        [ParameterInfo(Category = "4. Additional Settings", DisplayName = "Max number of same neutral losses (H2O, NH3)",
                       Description = "Maximum number of same neutral losses per peptide regarding water and ammonia losses", ValueRequired = true,
                       DefaultValue = "1",
                       MinimumValue = "0", MaximumValue = "5",
                       IsHidden = false,
                       Position = 3, IsAdvanced = true)]
        public IntegerParameter MaxNumberNeutralLoss;

        [ParameterInfo(Category = "4. Additional Settings", DisplayName = "No. of considered NLs (modifications)",
                       Description = "Maximum number of same neutral losses per peptide regarding modification specific losses", ValueRequired = true,
                       DefaultValue = "2",
                       MinimumValue = "0", MaximumValue = "5", IsHidden = false,
                       Position = 4, IsAdvanced = true)]
        public IntegerParameter MaxNumberNeutralLossModifications;

        [ParameterInfo(Category = "4. Additional Settings", DisplayName = "Max. No. modif sites",
                       Description = "Maximum number of potential modification sites for a specific modification per peptide. Peptides with a higher number are discarded, due to a too high complexity.(0 ... unchecked)", ValueRequired = true,
                       DefaultValue = "6",
                       MinimumValue = "0", MaximumValue = "20",
                       IsHidden = false,
                       Position = 5, IsAdvanced = true)]
        public IntegerParameter MaxNumberModSites;

        /// <summary>
        /// One of the IonOptions strings; SetIons gives it to chemicalData, whose resulting
        /// instrument setting determines the ion series the engine scores and the hidden ion
        /// booleans written back to the workflow.
        /// </summary>
        [ParameterInfo(Category = "4. Additional Settings", DisplayName = "Ion Settings",
                       Description = "Declares the ions to be calculated", ValueRequired = true,
                       DefaultValue = "b,y", Position = 6, IsAdvanced = true)]
        public SelectionParameter<string> IonSettings;

        /// <summary>
        /// Passed to the engine as the highest rank to report; each hit's own rank is stored in the
        /// "MS Amanda Rank" custom field.
        /// </summary>
        [ParameterInfo(Category = "4. Additional Settings", DisplayName = "Max. Rank",
                       Description = "Highest rank number that shall be reported", ValueRequired = true, DefaultValue = "5",
                       MinimumValue = "1", MaximumValue = "10",
                       Position = 7, IsAdvanced = true)]
        public IntegerParameter MaxRank;


        [ParameterInfo(Category = "4. Additional Settings", DisplayName = "Peptide Cut Off Score",
                       Description = "Only peptides with a score above the specified threshold are stored.", ValueRequired = true,
                       DefaultValue = "1.0",
                       MinimumValue = "0.0",
                       Position = 8, IsAdvanced = true)]
        public DoubleParameter PeptideCutOffScore;

        [ParameterInfo(Category = "4. Additional Settings", DisplayName = "Minimum Peptide Length",
                       Description = "Only peptides with a certain length are matched.", ValueRequired = true,
                       DefaultValue = "0",
                       MinimumValue = "0",
                       Position = 9, IsAdvanced = true)]
        public IntegerParameter MinimumPepLength;
        
        /// <summary>
        /// Passed to the engine as its deisotoping flag for fragment spectra.
        /// </summary>
        [ParameterInfo(Category = "4. Additional Settings", DisplayName = "Perform deisotoping",
                       Description = "Whether deisotoping shall be performed on spectra", ValueRequired = true,
                       DefaultValue = "true", Position = 14, IsAdvanced = true)]
        public BooleanParameter PerformDeisotoping;
		
		 #region Second Search Parameters
        /// <summary>
        /// These flags feed the IsHidden values of the second-search parameters below, so the whole
        /// group can be shown or hidden by changing one constant.
        /// </summary>
        private const bool IS_SECOND_SEARCH_HIDDEN = false;
        private const bool IS_SEMI_STATIC_HIDDEN = true;
        private const string SECOND_SEARCH_CATEGORY_NAME = "5. Second Search";
        private const string ION_SETTINGS_CATEGORY_NAME = "7. Ion Series";
        private const string PERFORMANCE_CATEGORY_NAME = "6. Performance Settings";

        /// <summary>
        /// When true, the engine gets second-search settings and precursor isotope peaks, cleaned
        /// spectra are cloned and persisted, and second-search matches are reported with search
        /// depth 2.
        /// </summary>
        [ParameterInfo(Category = SECOND_SEARCH_CATEGORY_NAME, DisplayName = "Second Search",
                       Description = "Perform second search to identify mixed spectra", ValueRequired = true,
                       DefaultValue = "false", Position = 10, IsHidden= IS_SECOND_SEARCH_HIDDEN, IsAdvanced = true)]
        public BooleanParameter PerformSecondSearch;

        [ParameterInfo(Category = SECOND_SEARCH_CATEGORY_NAME, DisplayName = "    Keep y1 Ion",
                       Description = "Whether y1 Ion shall be kept for second search", ValueRequired = true,
                       DefaultValue = "true", Position = 20,
                       IsHidden= IS_SECOND_SEARCH_HIDDEN, IsAdvanced = true)]
        public BooleanParameter KeepY1Ion;

        [ParameterInfo(Category = SECOND_SEARCH_CATEGORY_NAME, DisplayName = "    Remove water losses",
                       Description = "Whether water losses shall be removed for second search", ValueRequired = true,
                       DefaultValue = "true", Position = 30,
                       IsHidden = IS_SECOND_SEARCH_HIDDEN, IsAdvanced = true)]
        public BooleanParameter RemoveWaterLosses;

        [ParameterInfo(Category = SECOND_SEARCH_CATEGORY_NAME, DisplayName = "    Remove ammonia losses",
                       Description = "Whether amonia losses shall be removed for second search", ValueRequired = true,
                       DefaultValue = "true", Position = 40, 
                       IsHidden= IS_SECOND_SEARCH_HIDDEN, IsAdvanced = true)]
        public BooleanParameter RemoveAmmoniaLosses;

        [ParameterInfo(Category = SECOND_SEARCH_CATEGORY_NAME, DisplayName = "    Exclude first precursor",
                       Description = "Exclude original precursor in second search", ValueRequired = true,
                       DefaultValue = "true", Position = 50,
                       IsHidden= IS_SECOND_SEARCH_HIDDEN, IsAdvanced = true)]
        public BooleanParameter ExcludeFirstPrecursor;

        /// <summary>
        /// Passed to the engine as the maximum number of distinct precursors tried per spectrum in
        /// the second search, within 0..10.
        /// </summary>
        [ParameterInfo(Category = SECOND_SEARCH_CATEGORY_NAME, DisplayName = "    Max multiple precursors",
                       Description = "Maximum number of different precursors for second search", ValueRequired = true,
                       DefaultValue = "5", MinimumValue = "0",
                       MaximumValue = "10", Position = 60,
                       IsHidden= IS_SECOND_SEARCH_HIDDEN, IsAdvanced = true)]
        public IntegerParameter MaxMultiplePrec;
        /// <summary>
        /// Mapped in InitializeMSAmandaEngine to the engine's charge determination value: "Amanda
        /// Determined" becomes 0 and any other selection becomes 1.
        /// </summary>
        [ParameterInfo(Category = SECOND_SEARCH_CATEGORY_NAME, DisplayName = "    Charge Determination of Precursor Peaks",
                       Description = "how shall charges be determined", ValueRequired = true,
                       DefaultValue = PD_DETERMINED, Position = 70, IsHidden= IS_SEMI_STATIC_HIDDEN, IsAdvanced = true)]
        public SelectionParameter<string> ChargeDeterminationPrecursorPeaks;

        /// <summary>
        /// Turned into a start and end charge by GetStartEndChargesSS; for example "+2, +3" gives 2
        /// and 3.
        /// </summary>
        [ParameterInfo(Category = SECOND_SEARCH_CATEGORY_NAME, DisplayName = "        Charges for isotopeless precursors", 
                        Description = "Which charges shall be tested for precursors (no deisotoping) where the charge cannot be defined", ValueRequired = true, 
                        DefaultValue = CHARGE23, Position = 80, IsHidden= IS_SEMI_STATIC_HIDDEN, IsAdvanced = true)]
        public SelectionParameter<string> ChargeStates;
        [ParameterInfo(Category = SECOND_SEARCH_CATEGORY_NAME, DisplayName = "    Deisotope MS1 Peaks", 
                       Description = "Deisotope MS1 Peaks", ValueRequired = true, 
                       DefaultValue = "false", Position = 90, IsHidden= IS_SEMI_STATIC_HIDDEN, IsAdvanced = true)]
        public BooleanParameter DeisotopeMS1Peaks;

        /// <summary>
        /// Passed to the engine as a percentage, bounded by the attribute to 0..100.
        /// </summary>
        [ParameterInfo(Category = SECOND_SEARCH_CATEGORY_NAME, DisplayName = "        Percentage of peaks tested without isotopic distribution",
                        Description = "Defines how many (in percent) peaks, where no isotopc distribution and therefore no charge could be determined, shall be tested (only for deisotoping)", ValueRequired = true, 
                        DefaultValue = "100", 
                        MinimumValue = "0", MaximumValue = "100", Position = 100, IsHidden= IS_SEMI_STATIC_HIDDEN, IsAdvanced = true)]
        public IntegerParameter IntensityRankThreshold;

        /// <summary>
        /// Passed to the engine together with the peak-removal threshold that follows, both within
        /// 0..1000.
        /// </summary>
        [ParameterInfo(Category = SECOND_SEARCH_CATEGORY_NAME, DisplayName = "    Amanda Score Threshold",
                       Description = "Amanda score threshold for best match of the first search to submit spectrum to the second search", ValueRequired = true,
                       DefaultValue = "0.0",
                       MinimumValue = "0.0",
                       MaximumValue = "1000.0", Position = 110, IsHidden= IS_SEMI_STATIC_HIDDEN, IsAdvanced = true)]
        public DoubleParameter AmandaScoreThresholdSecondSearch;

        [ParameterInfo(Category = SECOND_SEARCH_CATEGORY_NAME, DisplayName = "        Amanda Score Threshold Peak Removal",
                       Description = "Amanda score threshold for best match of the first search to remove fragment peaks from spectrum submitted to the second search", ValueRequired = true,
                       DefaultValue = "0.0", MinimumValue = "0.0",
                       MaximumValue = "1000.0", Position = 120, IsHidden= IS_SEMI_STATIC_HIDDEN, IsAdvanced = true)]
        public DoubleParameter AmandaScoreThresholdPeakRemoval;

        
        #endregion

        #region Default Confidence Threshold (Hidden)
		
		 /// <summary>
		 /// Hidden configuration values tagged for peptide validation; the validator can read them
		 /// as the strict and relaxed default score thresholds.
		 /// </summary>
		 [ParameterInfo(Category = "2. Default Confidence Thresholds", DisplayName = "Strict Confidence Threshold",
                       DefaultValue = "120",
                       IntendedPurpose = ParameterPurpose.PeptideValidationDefaultScoreThreshold,
                       PurposeDetails = "PeptideValidationPurpose/DefaultStrictScoreThreshold", IsHidden = true, Description = "Peptide matches with a higher score than the given value are assumed as high confident.",
                       IsConfig = true)]
        public DoubleParameter AmandaScoreHighConfidenceThreshold;

        [ParameterInfo(Category = "2. Default Confidence Thresholds", DisplayName = "Relaxed Confidence Threshold",
                       DefaultValue = "90",
                       IntendedPurpose = ParameterPurpose.PeptideValidationDefaultScoreThreshold,
                       PurposeDetails = "PeptideValidationPurpose/DefaultRelaxedScoreThreshold",
                       IsHidden = true, Description = "Peptide matches with a higher score than the given value are assumed as medium confident.", IsConfig = true)]
        public DoubleParameter AmandaScoreMiddleConfidenceThreshold;

        #endregion

        #region Ion Settings (Hidden)

        /// <summary>
        /// The ion booleans are hidden and never set by the user; SetIons overwrites each from the
        /// instrument setting derived from IonSettings and writes them back to the workflow so
        /// other nodes can read the series used.
        /// </summary>
        [ParameterInfo(Category = ION_SETTINGS_CATEGORY_NAME, DisplayName = "Use A Ions",
                       DefaultValue = "false",
                       IntendedPurpose = ParameterPurpose.IonSeries, PurposeDetails = "IonSeriesPurpose/A_Ions", Position = 1, IsHidden = true)]
        public BooleanParameter UseAIons;
        [ParameterInfo(Category = ION_SETTINGS_CATEGORY_NAME, DisplayName = "Use B Ions",
                       DefaultValue = "false",
                       IntendedPurpose = ParameterPurpose.IonSeries, PurposeDetails = "IonSeriesPurpose/B_Ions", IsHidden = true)]
        public BooleanParameter UseBIons;
        [ParameterInfo(Category = ION_SETTINGS_CATEGORY_NAME, DisplayName = "Use C Ions",
                       DefaultValue = "false",
                       IntendedPurpose = ParameterPurpose.IonSeries, PurposeDetails = "IonSeriesPurpose/C_Ions", IsHidden = true)]
        public BooleanParameter UseCIons;
        [ParameterInfo(Category = ION_SETTINGS_CATEGORY_NAME, DisplayName = "Use X Ions",
                       DefaultValue = "false",
                       IntendedPurpose = ParameterPurpose.IonSeries, PurposeDetails = "IonSeriesPurpose/X_Ions", IsHidden = true)]
        public BooleanParameter UseXIons;
        [ParameterInfo(Category = ION_SETTINGS_CATEGORY_NAME, DisplayName = "Use Y Ions",
                       DefaultValue = "false",
                       IntendedPurpose = ParameterPurpose.IonSeries, PurposeDetails = "IonSeriesPurpose/Y_Ions", IsHidden = true)]
        public BooleanParameter UseYIons;
        [ParameterInfo(Category = ION_SETTINGS_CATEGORY_NAME, DisplayName = "Use Z Ions",
                       DefaultValue = "false",
                       IntendedPurpose = ParameterPurpose.IonSeries, PurposeDetails = "IonSeriesPurpose/Z_Ions", IsHidden = true)]
        public BooleanParameter UseZIons;
        [ParameterInfo(Category = ION_SETTINGS_CATEGORY_NAME, DisplayName = "Use Neutral Loss A Ions",
                       DefaultValue = "false",
                       IntendedPurpose = ParameterPurpose.IonSeries, PurposeDetails = "IonSeriesPurpose/A_IonsWithNeutralLosses", IsHidden = true)]
        public BooleanParameter UseANeutralLossIons;
        [ParameterInfo(Category = ION_SETTINGS_CATEGORY_NAME, DisplayName = "Use Neutral Loss B Ions",
                       DefaultValue = "false",
                       IntendedPurpose = ParameterPurpose.IonSeries, PurposeDetails = "IonSeriesPurpose/B_IonsWithNeutralLosses", IsHidden = true)]
        public BooleanParameter UseBNeutralLossIons;
        [ParameterInfo(Category = ION_SETTINGS_CATEGORY_NAME, DisplayName = "Use Neutral Loss Y Ions",
                       DefaultValue = "false",
                       IntendedPurpose = ParameterPurpose.IonSeries, PurposeDetails = "IonSeriesPurpose/Y_IonsWithNeutralLosses", IsHidden = true)]
        public BooleanParameter UseYNeutralLossIons;
        [ParameterInfo(Category = ION_SETTINGS_CATEGORY_NAME, DisplayName = "Use Neutral Loss Z Ions",
                       DefaultValue = "false",
                       IntendedPurpose = ParameterPurpose.IonSeries, PurposeDetails = "IonSeriesPurpose/Z_IonsWithNeutralLosses", IsHidden = true)]
        public BooleanParameter UseZNeutralLossIons;
        #endregion

        #region Mass Settings
		 /// <summary>
		 /// Forced into chemicalData in SetIons, so monoisotopic masses are used regardless of any
		 /// other setting.
		 /// </summary>
		 private const bool UseMonoisotopic = true;

        #endregion
        
		#region Performance Parameters
		
        /// <summary>
        /// Configuration value such as "75%", turned into a fraction by GetRatio before going to
        /// the engine.
        /// </summary>
        [ParameterInfo(Category = "1. Performance Settings", DisplayName = "Percentage of available CPUs used",
                       Description = "The maximum percentage of cores that should be used by MS Amanda.", ValueRequired = false,
                       DefaultValue = "100%", Position = 10, IsHidden = true, IsConfig= true)]
        public SelectionParameter<string> PercentageOfCoresUsed;

        /// <summary>
        /// Passed to the engine as the maximum number of proteins held in memory at once.
        /// </summary>
        [ParameterInfo(Category = PERFORMANCE_CATEGORY_NAME, DisplayName = "Protein Database Size",
                       Description = "Maximal number of proteins loaded into memory; bigger values need more memory.", ValueRequired = true,
                       DefaultValue = "200000", Position = 10, IsHidden = false, IsAdvanced = true)]
        public IntegerParameter DatabaseSize;

        /// <summary>
        /// Copied into maxNumberSpectra on the first batch; a search starts whenever the buffer
        /// reaches this many spectra, so larger values mean fewer but bigger engine calls.
        /// </summary>
        [ParameterInfo(Category = PERFORMANCE_CATEGORY_NAME, DisplayName = "Number of spectra per package",
                       Description = "The number of spectra that shall be processed at a time; bigger values need more memory.", ValueRequired = true,
                       MinimumValue = "1000", DefaultValue = "10000",
                       MaximumValue = "50000", Position = 20, IsHidden = false, IsAdvanced = true)]
        public IntegerParameter SpectraAtOnce;

        [ParameterInfo(Category = "z. Unused parameters", DisplayName = "Low RAM mode",
                       Description = "Whether MS Amanda shall be executed in low RAM consuming mode or not", ValueRequired = false,
                       DefaultValue = "false", Position = 10, IsHidden = true, IsConfig = false)]
        public BooleanParameter LowRAMMode;
        [ParameterInfo(Category = "z. Unused parameters", DisplayName = "Number of spectra per package",
                       Description = "The number of spectra that shall be processed at a time by one core. Please lower this number if you run into out of memory issues.", ValueRequired = false,
                       MinimumValue = "1", DefaultValue = "100",
                       MaximumValue = "10000", Position = 20, IsConfig = false, IsHidden = true)]
        public IntegerParameter NumberOfSpectra;
        #endregion
        #endregion

        #region Identified Peptide Attributes
		 /// <summary>
		 /// Totals of target and decoy peptide entries sent to sinks over the whole run,
		 /// accumulated in SendPeptideAssignments and SendDecoyPeptideAssignments.
		 /// </summary>
		 private int globalCountNumberOfPeptideHits = 0;
        private int globalCountNumberOfDecoyPeptideHits = 0;
        #endregion

        #region Score Info
        /// <summary>
        /// The main score for every hit; AddScoresForPrecusor stores the converted engine score
        /// under the ID that Scores["AmandaScore"] provides.
        /// </summary>
        [ScoreInfo("d1f11339-8c43-4a50-a8b9-ec86abe3f03c", Category = ScoreCategoryType.SingleScore,
                   FriendlyName = "Amanda Score", Description = "The score of the scoring function (Peptide Identifier).",
                   FormatString = "F2", IsMainScore = true, Hidden = false)]
        public PeptideIdentificationMainScore AmandaScore;
        #endregion


        /// <summary>
        /// Only prepares an empty spectrum buffer; everything else waits for parameters and the
        /// first spectrum batch.
        /// </summary>
        public AmandaPeptideIdentifier()
        {
            try
            {
                this.spectraToSearch = new Dictionary<int, MassSpectrum>();
            }
            catch(Exception)
            { }
        }

        /// <summary>
        /// Copies each parameter out of the host dictionary by the exact field name; a missing key
        /// throws KeyNotFoundException and a value of another type throws InvalidCastException, so
        /// renaming a field requires the same key here. The ion booleans and hidden parameters are
        /// read too, since SetIons and GetDecoyDatabaseSearchRequired later change and write back
        /// these very instances.
        /// </summary>
        public override void SetParameters(IDictionary<string, ProcessingNodeParameter> parameters)
        {
            // Database search parameters
            FastaDatabase = (FastaFileParameter) parameters["FastaDatabase"];
            Enzyme = (EnzymeParameter) parameters["Enzyme"];
            MissedCleavages = (IntegerParameter) parameters["MissedCleavages"];
            UseDecoyDatabase = (BooleanParameter) parameters["UseDecoyDatabase"];

            //Modifications
            StatMod_1 = (ModificationParameter) parameters["StatMod_1"];
            StatMod_2 = (ModificationParameter)parameters["StatMod_2"];
            StatMod_3 = (ModificationParameter)parameters["StatMod_3"];
            StatNMod = (PeptideTerminusModificationParameter) parameters["StatNMod"];
            StatCMod = (PeptideTerminusModificationParameter) parameters["StatCMod"];
            StatNModProtein = (PeptideTerminusModificationParameter) parameters["StatNModProtein"];


            SemiStatNMod = (PeptideTerminusModificationParameter)parameters["SemiStatNMod"];

            DynMod_1 = (ModificationParameter)parameters["DynMod_1"];
            DynMod_2 = (ModificationParameter)parameters["DynMod_2"];
            DynMod_3 = (ModificationParameter)parameters["DynMod_3"];
            DynMod_4 = (ModificationParameter)parameters["DynMod_4"];
            DynMod_5 = (ModificationParameter)parameters["DynMod_5"];
            DynMod_6 = (ModificationParameter)parameters["DynMod_6"];
            DynMod_7 = (ModificationParameter)parameters["DynMod_7"];
            DynMod_8 = (ModificationParameter)parameters["DynMod_8"];
            DynMod_9 = (ModificationParameter)parameters["DynMod_9"];
            DynMod_10 = (ModificationParameter)parameters["DynMod_10"]; 

            DynMod_11 = (ModificationParameter)parameters["DynMod_11"];
            DynMod_12 = (ModificationParameter)parameters["DynMod_12"];
            DynMod_13 = (ModificationParameter)parameters["DynMod_13"];
            DynMod_14 = (ModificationParameter)parameters["DynMod_14"];
            DynMod_15 = (ModificationParameter)parameters["DynMod_15"];
            DynMod_16 = (ModificationParameter)parameters["DynMod_16"];
            DynMod_17 = (ModificationParameter)parameters["DynMod_17"];
            DynMod_18 = (ModificationParameter)parameters["DynMod_18"];
            DynMod_19 = (ModificationParameter)parameters["DynMod_19"];
            DynMod_20 = (ModificationParameter)parameters["DynMod_20"];
            DynNMod = (PeptideTerminusModificationParameter) parameters["DynNMod"];
            DynCMod = (PeptideTerminusModificationParameter) parameters["DynCMod"];
            DynNModProtein1 = (PeptideTerminusModificationParameter) parameters["DynNModProtein1"];
            DynNModProtein2 = (PeptideTerminusModificationParameter) parameters["DynNModProtein2"];


            UseAIons = (BooleanParameter) parameters["UseAIons"];
            UseBIons = (BooleanParameter) parameters["UseBIons"];
            UseCIons = (BooleanParameter) parameters["UseCIons"];
            UseXIons = (BooleanParameter) parameters["UseXIons"];
            UseYIons = (BooleanParameter) parameters["UseYIons"];
            UseZIons = (BooleanParameter) parameters["UseZIons"];
            UseANeutralLossIons = (BooleanParameter) parameters["UseANeutralLossIons"];
            UseBNeutralLossIons = (BooleanParameter) parameters["UseBNeutralLossIons"];
            UseYNeutralLossIons = (BooleanParameter) parameters["UseYNeutralLossIons"];
            UseZNeutralLossIons = (BooleanParameter) parameters["UseZNeutralLossIons"];

            MinimumPepLength = (IntegerParameter) parameters["MinimumPepLength"];
            MS1Tolerance = (MassToleranceParameter) parameters["MS1Tolerance"];
            MS2Tolerance = (MassToleranceParameter) parameters["MS2Tolerance"];
            MaxNoModifs = (IntegerParameter) parameters["MaxNoModifs"];
            MaxNoDynModifs = (IntegerParameter) parameters["MaxNoDynModifs"];
            IonSettings = (SelectionParameter<string>) parameters["IonSettings"];
            MaxRank = (IntegerParameter) parameters["MaxRank"];
            PeptideCutOffScore = (DoubleParameter) parameters["PeptideCutOffScore"];
            MaxNumberNeutralLoss = (IntegerParameter) parameters["MaxNumberNeutralLoss"];
            MaxNumberNeutralLossModifications = (IntegerParameter) parameters["MaxNumberNeutralLossModifications"];
            MaxNumberModSites = (IntegerParameter) parameters["MaxNumberModSites"];
            PerformDeisotoping = (BooleanParameter) parameters["PerformDeisotoping"];
            PercentageOfCoresUsed = (SelectionParameter<string>) parameters["PercentageOfCoresUsed"];

            // ADVANCED FEATURES
            ChargeStates = (SelectionParameter<string>) parameters["ChargeStates"];
            ChargeDeterminationPrecursorPeaks =
                (SelectionParameter<string>) parameters["ChargeDeterminationPrecursorPeaks"];
            PerformSecondSearch = (BooleanParameter) parameters["PerformSecondSearch"];
            AmandaScoreThresholdPeakRemoval = (DoubleParameter) parameters["AmandaScoreThresholdPeakRemoval"];
            KeepY1Ion = (BooleanParameter) parameters["KeepY1Ion"];
            RemoveAmmoniaLosses = (BooleanParameter) parameters["RemoveAmmoniaLosses"];
            RemoveWaterLosses = (BooleanParameter) parameters["RemoveWaterLosses"];
            ExcludeFirstPrecursor = (BooleanParameter) parameters["ExcludeFirstPrecursor"];
            DeisotopeMS1Peaks = (BooleanParameter) parameters["DeisotopeMS1Peaks"];
            AmandaScoreThresholdSecondSearch = (DoubleParameter) parameters["AmandaScoreThresholdSecondSearch"];
            DatabaseSize = (IntegerParameter) parameters["DatabaseSize"];
            SpectraAtOnce = (IntegerParameter) parameters["SpectraAtOnce"];
            IntensityRankThreshold = (IntegerParameter) parameters["IntensityRankThreshold"];
            MaxMultiplePrec = (IntegerParameter) parameters["MaxMultiplePrec"];
            NumberOfSpectra = (IntegerParameter) parameters["NumberOfSpectra"];
            LowRAMMode = (BooleanParameter) parameters["LowRAMMode"];
        }

        #region Parameter Options
        /// <summary>
        /// The selectable ion-series strings; also handed to
        /// chemicalData.ReadIonSettingsFromString, so every entry offered in IonSettings must be a
        /// string chemicalData can parse.
        /// </summary>
        string[] IonOptions = new string[]
        {
            "b,y", "b,y,H2O,NH3", "a,b,y,H2O,NH3",
            "a,b,y,H2O,NH3,Imm", "a,b,y", "c,y,z+1,z+2",
            "b,c,y,z+1,z+2"
        };
        /// <summary>
        /// Display strings for the charge selections; GetStartEndChargesSS switches on these exact
        /// strings, so changing one of them changes which branch is taken.
        /// </summary>
        const string CHARGE2 = "+2";
        const string CHARGE3 = "+3";
        const string CHARGE23 = "+2, +3";
        const string CHARGE234 = "+2, +3, +4";
        const string CHARGE34 = "+3, +4";
        const string CHARGE2345 = "+2, +3, +4, +5";

        /// <summary>
        /// The two charge determination choices; only AMANDA_DETERMINED is compared in
        /// InitializeMSAmandaEngine, so any other value maps to 1.
        /// </summary>
        const string PD_DETERMINED = "PD Determined";
        const string AMANDA_DETERMINED = "Amanda Determined";





        /* CreateParameterInstances - Ionsettings*/


        public void CreateParameterInstances()
        {
            // Builds the selection lists the host shows for the string parameters; the value
            // chosen in each must be one of these entries.
            IonSettings = new SelectionParameter<string>(new List<string>(IonOptions));
            PercentageOfCoresUsed =
                new SelectionParameter<string>(new List<string>(new string[] {"25%", "50%", "75%", "100%"}));
            ChargeStates = new SelectionParameter<string>(new List<string>(new string[]
                                                                                       {
                                                                                           CHARGE2, CHARGE3,
                                                                                           CHARGE23, CHARGE34,
                                                                                           CHARGE234
                                                                                       }));
            ChargeDeterminationPrecursorPeaks =
                new SelectionParameter<string>(new List<string>(new string[]
                                                                           {
                                                                               PD_DETERMINED,
                                                                               AMANDA_DETERMINED
                                                                           }));
        }

        #endregion

        /* Interface Methods */

        #region Implementation of ISpectrumSink
        public void OnAllSpectraSent(object sender, EventArgs eventArgs)
        {
            // Runs the last search on whatever is left in the buffer; if no spectra ever arrived
            // the buffer is empty and PerformSearch does nothing, so the engine is never touched.
            m_numberOfSearchedSpectra = 0;
            PerformSearch();
            // The engine and FASTA list are released before the end events fire, after the final
            // package has been persisted.
            this.myMSAmandaEngine = null;
            this.fastaToSearch = null;
            // Sinks are notified only after the last package's target and decoy assignments have
            // been sent.
            FireAllPeptideAssignmentsSentEvent();
            FireProcessingFinishedEvent();
        }

        /// <summary>
        /// Buffers each incoming batch and starts a search once the buffer holds at least
        /// SpectraAtOnce spectra; for example with 10000 and batches of 3000, the fourth batch
        /// brings the buffer to 12000 and triggers a search of all 12000.
        /// </summary>
        public void OnSpectraSent(object sender, MassSpectrumCollection spectraSent)
        {
            // Counts every received spectrum, including IDs that overwrite an earlier entry in
            // spectraToSearch.
            m_numberOfSearchedSpectra += spectraSent.Count;

            // The engine is built once, on the first batch, because it needs the workflow
            // parameters and services that are available by then; First() throws
            // InvalidOperationException if no node is called "Spectrum Selector".
            if (this.myMSAmandaEngine == null)
            {
                this.spectrumSelectorNode = base.ProcessingServices.WorkflowRepository.GetWorkflow().WorkflowTree.ProcessingNodes.Where(t => t.DisplayName == "Spectrum Selector").First();
                this.InitializeMSAmandaEngine();
            }

            // True only for the first batch: after a search clears the buffer, maxNumberSpectra is
            // no longer -1, so the start message is logged and the package size read exactly once.
            if (spectraToSearch.Count == 0 && maxNumberSpectra == -1)
            {
                string msg = "Starting MS Amanda search";
                // Reading each assembly version is best effort; any load failure is swallowed and
                // the message is sent without that part.
                try
                {
                    // for logging, if something is not found into version labels
                    System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(@"ProteomeDiscoverer.MSAmanda.dll");
                    System.Version version = assembly.GetName().Version;
                    msg += " version " + version;
                }
                catch (Exception)
                {
                }

                try
                {
                    // for logging, if something is not found into version labels
                    System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(@"MIVEVEX.MSAmanda.Core.dll");
                    System.Version version = assembly.GetName().Version;
                    msg += ", Engine version " + version;
                }
                catch (Exception)
                {
                }
                SendAndLogMessage(msg);
                maxNumberSpectra = SpectraAtOnce.Value;
            }
            foreach (MassSpectrum spectrum in spectraSent)
            {
                // Indexing instead of Add means a repeated spectrum ID replaces the buffered
                // spectrum rather than throwing.
                spectraToSearch[spectrum.Header.SpectrumID] = spectrum;
            }
            // if the collection has more than maxNumberSpectra spectra, start to search
            if (this.spectraToSearch.Count >= this.maxNumberSpectra)
            {
                this.PerformSearch();
            }
        }
        #endregion

        /// <summary>
        /// Signals the end of results first to the validation sink, if any, then to every
        /// assignment sink, and finally reports completion to the host and the log.
        /// </summary>
        public void FireAllPeptideAssignmentsSentEvent()
        {
            m_log.DebugFormat("({0}-{1}) Fire FireAllPeptideAssignmentsSentEvent.", WorkflowID, ProcessingNodeNumber);

            if (m_resultValidationSink != null)
            {
                m_resultValidationSink.OnAllPeptidesAssignmentsSent(this, EventArgs.Empty);
            }
            foreach (IPeptideAssignmentsSink sink in m_peptideAssignmentSinkList)
            {
                sink.OnAllPeptidesAssignmentsSent(this, EventArgs.Empty);
            }
            base.SendProcessingMessage("Search completed");
            m_log.InfoFormat("({0}-{1}) Search completed", WorkflowID, ProcessingNodeNumber);
        }

        #region Implementation Of IResultValidationSource Interface

        ///<summary>
        ///Adds a result validation sink.
        ///</summary>
        ///<param name="sink">The sink to be added object.</param>
        public void SetResultValidationSink(IResultValidationSink sink)
        {
            // A second registration throws NotSupportedException, so only the first validation
            // sink is kept.
            Thermo.Magellan.Utilities.ArgumentHelper.AssertNotNull(sink, "sink");
            if (m_resultValidationSink != null)
            {
                throw new NotSupportedException("Only one result validation sink is supported!");
            }
            m_resultValidationSink = sink;
        }

        ///<summary>
        ///Checks if the identifier has identified the given peptide item.
        ///</summary>
        ///<param name="peptideItem">The query item.</param>
        ///<returns>True whether the identifier has identified the given peptide item.</returns>
        public bool HasIdentified(IFalseDiscoveryRatePeptideItem peptideItem)
        {
            // A peptide item counts as identified here only if it references this node instance
            // itself, not merely an equal node.
            return Object.ReferenceEquals(peptideItem.PeptideIdentifier, this);
        }

        #endregion

        #region Implementation Of IPeptideAssignmentSource Interface

        /// <summary>
        /// Registers an assignment sink; a sink already in the list is not added again, so it
        /// receives each batch once.
        /// </summary>
        public void AddPeptideAssignmentsSink(IPeptideAssignmentsSink sink)
        {
            Thermo.Magellan.Utilities.ArgumentHelper.AssertNotNull(sink, "sink");
            if (!m_peptideAssignmentSinkList.Contains(sink))
            {
                m_peptideAssignmentSinkList.Add(sink);
            }
        }

        #endregion
        /// <summary>
        /// When the field is null the getter returns a fresh empty list that is not stored, so each
        /// such read gets a new instance.
        /// </summary>
        public System.Collections.ArrayList ObserverList
        {
            get { return m_observerList ?? new System.Collections.ArrayList(); }
            set { m_observerList = value; }
        }

        /// <summary>
        /// Filled from outside; AddScoresForPrecusor throws KeyNotFoundException if this dictionary
        /// has no "AmandaScore" key.
        /// </summary>
        public Dictionary<string, Thermo.Magellan.BL.Data.ProcessingNodeScores.ProcessingNodeScoreInfo> Scores
        {
            get { return m_scores; }
            set { m_scores = value; }
        }

        /// <summary>
        /// This method sens the peptide assignments to the attached sink (if there is one)
        /// </summary>
        /// <param name="assignments">collection of peptide assignments</param>
        /// 
        public void SendPeptideAssignments(PeptideAssignmentsCollection assignments)
        {
            //calculate the total number of peptides
            foreach (PeptideAssignments pa in assignments)
            {
                // Adds the number of entries of each spectrum's assignment to the run total before
                // the collection is passed to the sinks.
                this.globalCountNumberOfPeptideHits += pa.PeptideEntries.Count;
            }
            foreach (IPeptideAssignmentsSink sink in this.m_peptideAssignmentSinkList)
            {
                // Every registered sink receives the same collection object, with false as the
                // third argument.
                sink.OnPeptideAssignemtsSent(this, assignments, false);
            }
        }

        /// <summary>
        /// This method sens the peptide assignments to the attached sink (if there is one)
        /// </summary>
        /// <param name="decoyAssignments">collection of peptide assignments</param>
        public void SendDecoyPeptideAssignments(PeptideAssignmentsCollection decoyAssignments)
        {
            //calculate the total number of peptides
            foreach (PeptideAssignments pa in decoyAssignments)
            {
                // Same counting as for target hits, kept in a separate total for decoy entries.
                this.globalCountNumberOfDecoyPeptideHits += pa.PeptideEntries.Count;
            }
            foreach (IPeptideAssignmentsSink sink in this.m_peptideAssignmentSinkList)
            {
                sink.OnDecoyPeptideAssignmentsSent(this, decoyAssignments, false);
            }
        }

        /// <summary>
        /// Exposes the configured FASTA file; the engine's FASTA list and temp directory are both
        /// derived from it.
        /// </summary>
        public FastaFile SelectedFastaFile
        {
            get { return FastaDatabase.Value; }
        }

        #region My Search
        /// <summary>
        /// Builds the search engine from the node's parameters in a fixed order: the decoy flag is
        /// settled first because PrepareFastaFiles and the engine both read UseDecoyDatabase, then
        /// modifications, enzyme and FASTA files are prepared, and ion options are loaded before
        /// the instrument setting is read.
        /// </summary>
        private void InitializeMSAmandaEngine()
        {
            GetDecoyDatabaseSearchRequired();
            // define engineTempDir which is the same directory where we write out the results
            string engineTempDir = System.IO.Path.Combine(System.IO.Directory.GetParent(FastaDatabase.Value.FullPhysicalFileName).ToString(), "AmandaDB2.0");

            // define scratch dir (or use the system temp directory defined in the settings)
            string scratchDir = Thermo.Magellan.BL.Processing.Interfaces.ProcessingServices.ServerConfigurationManager.ScratchDirectory;

            //modifications
            List<Modification> modificationList = ParseModifications();

            //enzyme
            Enzyme enzyme = parseEnzyme(Enzyme);

            fastaToSearch = PrepareFastaFiles();


            // Loads every option string into chemicalData before SetIons selects the one chosen,
            // so CurrentInstrumentSetting reflects the selection when it is read on the next
            // lines.
            chemicalData.ReadIonSettingsFromString(this.IonOptions);
            SetIons(this.IonSettings.Value);
            InstrumentSetting currentInstrumentSetting = chemicalData.CurrentInstrumentSetting;

            int chargeStart;
            int chargeEnd;
            this.GetStartEndChargesSS(out chargeStart, out chargeEnd);
            // Both flags are fixed at false here and passed as such to the engine.
            bool isHCD = false;
            bool removeIons2Ndsearch = false;

            // Engine inputs come from the parsed parameters: GetRatio turns the CPU percentage
            // into a fraction, tolerances are converted, charges come from GetStartEndChargesSS,
            // and the charge determination choice becomes 0 or 1.
            this.myMSAmandaEngine = new MSAmandaEngine(engineTempDir, scratchDir, GetRatio(this.PercentageOfCoresUsed.Value), DatabaseSize.Value, fastaToSearch, currentInstrumentSetting, enzyme, UseDecoyDatabase.Value,
                ToleranceHelper.ToTolerance(this.MS1Tolerance), ToleranceHelper.ToTolerance(this.MS2Tolerance),
                modificationList, MissedCleavages.Value, MaxRank.Value, PerformDeisotoping.Value, MaxNoModifs.Value,
                MaxNoDynModifs.Value, MaxNumberModSites.Value, MaxNumberNeutralLoss.Value, MaxNumberNeutralLossModifications.Value, MinimumPepLength.Value, isHCD, PerformSecondSearch.Value,
                MaxMultiplePrec.Value, KeepY1Ion.Value, RemoveWaterLosses.Value, RemoveAmmoniaLosses.Value, ExcludeFirstPrecursor.Value, DeisotopeMS1Peaks.Value, IntensityRankThreshold.Value,
                AmandaScoreThresholdPeakRemoval.Value, AmandaScoreThresholdSecondSearch.Value, chargeStart, chargeEnd, (ChargeDeterminationAlgo)(ChargeDeterminationPrecursorPeaks.Value == AMANDA_DETERMINED ? 0 : 1),
                removeIons2Ndsearch, true);

            // Engine messages are routed to amandaSearch_MessageNotificationEvent, which decides
            // between the debug log and a user-visible message.
            this.myMSAmandaEngine.MessageNotificationEvent += this.amandaSearch_MessageNotificationEvent;
        }

        /// <summary>
        /// Searches the buffered package and stores its results, in an order that matters: cleaned
        /// second-search spectra are persisted first so their new spectrum IDs exist when
        /// second-search hits are attached, target results are then sent before decoy results, and
        /// the buffer is cleared last because result handling reads the original spectra from it.
        /// </summary>
        private void PerformSearch()
        {
            if (spectraToSearch.Count > 0)
            {
                List<Spectrum> AmandaSpectrumCollection = GetSpectraFromMassSpectrumCollection(this.spectraToSearch);
                // Results are keyed by spectrum ID, the same keys as spectraToSearch.
                Dictionary<int, global::MSAmanda.Core.SpectrumMatchesCollection> allResults = myMSAmandaEngine.PerformSearch(AmandaSpectrumCollection);

                // Stays null when the second search is off; AddScores only reads it inside its own
                // PerformSecondSearch branch.
                Dictionary<int, Dictionary<double, int>> pdCleanedSpectraSS = null;
                if (PerformSecondSearch.Value)
                {
                    pdCleanedSpectraSS = CreateAndPersistCleanedSpectraSS(allResults);
                }

                // Create PD PSMs and send them to validator
                PersistResults(allResults, pdCleanedSpectraSS, false);
                // Decoy results are persisted in a separate pass over the same engine results,
                // using the decoy custom fields and the decoy sink call.
                if (UseDecoyDatabase.Value)
                {
                    PersistResults(allResults, pdCleanedSpectraSS, true);
                }

                spectraToSearch.Clear();
            }
        }

        /// <summary>
        /// Returns true when no PeptideID appears twice across all assignments of the collection;
        /// for example IDs 4, 7, 7 give a list of three but a set of two, so the result is false.
        /// </summary>
        private bool DebugTestMergedCollection(PeptideAssignmentsCollection mergedCollection)
        {
            List<int> idList = new List<int>();
            foreach (PeptideAssignments peptideAssignment in mergedCollection)
            {
                idList.AddRange(peptideAssignment.PeptideEntries.Select(p => p.PeptideID));
            }
            idList.Sort();
            var uniqueIds = new HashSet<int>(idList);
            return idList.Count() == uniqueIds.Count();
        }

        /// <summary>
        /// Collects per-hit values into dictionaries keyed by PeptideID while building the hits,
        /// sends the hits to the sinks, then writes each dictionary into its own custom data field.
        /// The decoy flag selects both the engine results and the field GUIDs, so target and decoy
        /// values never share a field.
        /// </summary>
        private void PersistResults(Dictionary<int, global::MSAmanda.Core.SpectrumMatchesCollection> allResults, Dictionary<int, Dictionary<double, int>> pdCleanedSpectraSS, bool decoy)
        {
            Dictionary<int, int> idValuePairsForSecondSearch = new Dictionary<int, int>();
            Dictionary<int, double> idValuePairsForPrecursorIntensity = new Dictionary<int, double>();
            Dictionary<int, double> idValuePairsForPrecursorMZ = new Dictionary<int, double>();
            Dictionary<int, double> idValuePairsForPrecursorMass = new Dictionary<int, double>();
            Dictionary<int, int> idValuePairsForPrecursorCharge = new Dictionary<int, int>();
            Dictionary<int, int> idValuePairsForSearchSpace = new Dictionary<int, int>();
            Dictionary<int, int> idValuePairsForIntensityRank = new Dictionary<int, int>();
            Dictionary<int, int> idValuePairsForPeakIndex = new Dictionary<int, int>();
            Dictionary<int, double> idValuePairsForPPMError = new Dictionary<int, double>();
            Dictionary<int, int> idValuePairsForSearchEngineRank = new Dictionary<int, int>();

            // AddScores fills all the dictionaries as a side effect; every hit added there has an
            // entry in each of them.
            PeptideAssignmentsCollection psms = AddScores(allResults, decoy, pdCleanedSpectraSS, idValuePairsForSecondSearch, idValuePairsForPrecursorIntensity, idValuePairsForPrecursorMZ, idValuePairsForPrecursorMass, idValuePairsForPrecursorCharge, idValuePairsForSearchSpace, idValuePairsForIntensityRank, idValuePairsForPeakIndex, idValuePairsForPPMError, idValuePairsForSearchEngineRank);
            if (decoy)
            {
                SendDecoyPeptideAssignments(psms);
            }
            else
            {
                SendPeptideAssignments(psms);
            }


            // Export CustomDataFields
            CustomDataTarget customDataTarget = decoy ? CustomDataTarget.PeptideMatchDecoy : CustomDataTarget.PeptideMatch;

            // Each package calls this again with the same GUID, name and settings; "Search Space"
            // is an integer field, hidden by default, holding the candidate count of the precursor
            // that produced the hit.
            CustomDataField fieldSearchSpace = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                WorkflowID, 
                guidSearchSpace(decoy),
                "Search Space", 
                ProcessingNodeNumber, 
                ProcessingNodeNumber, 
                customDataTarget, CustomDataType.Integer, 
                CustomDataAccessMode.ReadWrite,
                DataVisibility.Hidden, 
                GroupVisibility.None, 
                default(string), 
                PlotType.Color, 
                "0",
                1);
            // Stores the engine's average fragment mass difference in ppm, shown optionally with
            // two decimals.
            CustomDataField fieldMS2Error = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                WorkflowID, 
                guidMS2Error(decoy),
                "MS2 Error[ppm]", 
                ProcessingNodeNumber, 
                ProcessingNodeNumber, 
                customDataTarget, CustomDataType.Real, 
                CustomDataAccessMode.ReadWrite,
                DataVisibility.Optional, 
                GroupVisibility.None, 
                default(string), 
                PlotType.Color, 
                "0.00",
                1);
           
            // Stores the engine's rank of the hit within its spectrum as an integer, hidden by
            // default.
            CustomDataField fieldAmandaRank = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                WorkflowID, 
                guidAmandaRank(decoy),
                "MS Amanda Rank", 
                ProcessingNodeNumber, 
                ProcessingNodeNumber, 
                customDataTarget, CustomDataType.Integer, 
                CustomDataAccessMode.ReadWrite,
                DataVisibility.Hidden, 
                GroupVisibility.None, 
                default(string), 
                PlotType.Color, 
                "0",
                1);


            // Values are written only after their fields exist, and only for hits created in this
            // call, since the dictionaries are new for each PersistResults run.
            ProcessingServices.CustomDataService.WriteInt32(fieldSearchSpace, idValuePairsForSearchSpace);
            ProcessingServices.CustomDataService.WriteDouble(fieldMS2Error, idValuePairsForPPMError);
            ProcessingServices.CustomDataService.WriteInt32(fieldAmandaRank, idValuePairsForSearchEngineRank);

            // "Search Depth" holds 1 for hits of the first search and 2 for hits from a
            // second-search precursor.
            CustomDataField fieldSearchDepth = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                WorkflowID, 
                guidSecondSearch(decoy),
                "Search Depth",  
                ProcessingNodeNumber, 
                ProcessingNodeNumber, 
                customDataTarget, CustomDataType.Integer,
                CustomDataAccessMode.ReadWrite, 
                DataVisibility.Hidden, 
                GroupVisibility.None, 
                default(string), 
                PlotType.Shape, 
                "0", 
                1);
            // Precursor values come from the engine's precursor of each hit, so second-search hits
            // carry the precursor that was tried rather than the spectrum's original one.
            CustomDataField fieldPrecIntensity = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                WorkflowID, 
                guidPrecursorIntensity(decoy),
                "Precursor Intensity", 
                ProcessingNodeNumber, 
                ProcessingNodeNumber, 
                customDataTarget, CustomDataType.Real,
                CustomDataAccessMode.ReadWrite, 
                DataVisibility.Optional, 
                GroupVisibility.None, 
                default(string), 
                PlotType.Color, 
                "0.00", 
                1);
            CustomDataField fieldPrecursorMZ = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                WorkflowID, 
                guidPrecursorMZ(decoy),
                "Precursor m/z", 
                ProcessingNodeNumber, 
                ProcessingNodeNumber, 
                customDataTarget, CustomDataType.Real,
                CustomDataAccessMode.ReadWrite, 
                DataVisibility.Hidden, 
                GroupVisibility.None, 
                default(string), 
                PlotType.Color, 
                "0.0000", 
                1);
            CustomDataField fieldPrecursorMass = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                WorkflowID, 
                guidPrecursorMass(decoy),
                "Precursor Mass", 
                ProcessingNodeNumber, 
                ProcessingNodeNumber, 
                customDataTarget, CustomDataType.Real,
                CustomDataAccessMode.ReadWrite, 
                DataVisibility.Optional, 
                GroupVisibility.None, 
                default(string), 
                PlotType.Color, 
                "0.0000", 
                1);
            CustomDataField fieldPrecursorCharge = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                WorkflowID, 
                guidPrecursorCharge(decoy),
                "Precursor Charge", 
                ProcessingNodeNumber, 
                ProcessingNodeNumber, 
                customDataTarget, CustomDataType.Integer,
                CustomDataAccessMode.ReadWrite, 
                DataVisibility.Hidden, 
                GroupVisibility.None, 
                default(string), 
                PlotType.Color, 
                "0", 
                1);

            // Holds the engine's rank of the hit's precursor.
            CustomDataField fieldIntensityRank = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                WorkflowID,
                guidIntensityRank(decoy),
                "IntensityRank", 
                ProcessingNodeNumber,
                ProcessingNodeNumber, 
                customDataTarget, CustomDataType.Integer, 
                CustomDataAccessMode.ReadWrite,
                DataVisibility.Optional, 
                GroupVisibility.None, 
                default(string), 
                PlotType.Shape, 
                "0", 
                1);
            // Holds the index of the isotope-cluster peak closest to the hit's precursor m/z,
            // found in the original spectrum.
            CustomDataField fieldPeakIndex = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(
                WorkflowID, 
                guidPrecursorPeakIndex(decoy),
                "PeakIndex", 
                ProcessingNodeNumber,
                ProcessingNodeNumber, 
                customDataTarget, 
                CustomDataType.Integer, 
                CustomDataAccessMode.ReadWrite,
                DataVisibility.Optional, 
                GroupVisibility.None, 
                default(string), 
                PlotType.Shape, 
                "0", 
                1);

            ProcessingServices.CustomDataService.WriteInt32(fieldSearchDepth, idValuePairsForSecondSearch);
            ProcessingServices.CustomDataService.WriteDouble(fieldPrecIntensity, idValuePairsForPrecursorIntensity);
            ProcessingServices.CustomDataService.WriteDouble(fieldPrecursorMZ, idValuePairsForPrecursorMZ);
            ProcessingServices.CustomDataService.WriteDouble(fieldPrecursorMass, idValuePairsForPrecursorMass);
            ProcessingServices.CustomDataService.WriteInt32(fieldPrecursorCharge, idValuePairsForPrecursorCharge);
            ProcessingServices.CustomDataService.WriteInt32(fieldIntensityRank, idValuePairsForIntensityRank);
            ProcessingServices.CustomDataService.WriteInt32(fieldPeakIndex, idValuePairsForPeakIndex);
        }

        /// <summary>
        /// Each custom field has one fixed GUID for target and another for decoy, so repeated
        /// packages and runs address the same two fields.
        /// </summary>
        private static Guid guidSecondSearch(bool decoy)
        {
            return decoy ? new Guid("AE6483D9-B043-4B8F-9C08-A8AA8C9F3AD8") : new Guid("867ED0CC-237D-4051-9333-109BA10D7B64");
        }

        private static Guid guidPrecursorIntensity(bool decoy)
        {
            return decoy ? new Guid("3519ABA1-C197-4051-B255-4BB9D60FA7B6") : new Guid("91B7878B-DB84-40E0-954D-A775FB7A54E1");
        }
        private static Guid guidPrecursorMZ(bool decoy)
        {
            return decoy ? new Guid("21800978-2A6A-4EF8-AF99-DDD4AEC29060") : new Guid("51967A93-30A6-4FD1-8088-F0952B694AE9");
        }
        private static Guid guidPrecursorMass(bool decoy)
        {
            return decoy ? new Guid("F5B5A6FB-1F76-439A-92EF-A28782F84F49") : new Guid("6AFE4712-5268-463F-AA86-EA9F65112752");
        }
        private static Guid guidPrecursorCharge(bool decoy) {
            return decoy ? new Guid("6061F76E-4E5E-4E4B-BDFB-1C355A187F98") : new Guid("7245E531-1ADB-4363-8893-D4D2E27B4238");
        }
        private static Guid guidSearchSpace(bool decoy) {
            return decoy ? new Guid("707671CA-4FD9-4DD8-8CDD-3D3D65BEFFD0") : new Guid("EEC61B51-4D19-4BC8-8974-44EED534A8E9");
        }

        private static Guid guidIntensityRank(bool decoy) {
            return decoy ? new Guid("C73053FC-AF76-4A33-AC28-FD387A953AD3") : new Guid("5DDB4AB2-7867-41EB-8C13-FD687D4CBC03");
        }
        private static Guid guidPrecursorPeakIndex(bool decoy) {
            return decoy ? new Guid("0CFC9F37-BE39-42AD-A6FF-C411BA0E6357") : new Guid("E7115DB0-E32F-4792-A4A6-607DF8923621");
        }
        private static Guid guidMS2Error(bool decoy) {
            return decoy ? new Guid("94F7DB94-3C7D-4193-8A75-BC80B5B93B8C") : new Guid("DECF8FB1-7160-43E1-926E-186D96AE977D");
        }
        private static Guid guidAmandaRank(bool decoy) {
            return decoy ? new Guid("46CBDDC7-C19F-4286-877E-2C387B719703") : new Guid("7D8E9909-31CE-4F8E-968E-C395FF047345");
        }

        /// <summary>
        /// For each spectrum with second-search results, clones the original spectrum, strips the
        /// peaks the engine removed, and makes one persisted clone per distinct precursor. Returns,
        /// for each original spectrum ID, a map from the precursor key to the clone's spectrum ID,
        /// which AddScores uses to attach second-search hits to the clone instead of the original
        /// spectrum.
        /// </summary>
        private Dictionary<int, Dictionary<double, int>> CreateAndPersistCleanedSpectraSS(Dictionary<int, global::MSAmanda.Core.SpectrumMatchesCollection> allResults)
        {
            var result = new Dictionary<int, Dictionary<double, int>>();
            var collectionSS = new MassSpectrumCollection();

            // Returns an empty map when the second search is off or there are no results, so
            // nothing is cloned or persisted.
            if (!PerformSecondSearch.Value)
            {
                return result;
            }

            if (allResults.Count == 0)
            {
                return result;
            }

            var nodeId = this.ProcessingNodeNumber;

            foreach (var mySpectrumMatch in allResults.Values)
            {
                // Spectra with no second-search results in either the target or the decoy set are
                // left out, so the returned map has no entry for them.
                if (mySpectrumMatch.resultsSecondSearchTarget.Any() || mySpectrumMatch.resultsSecondSearchDecoy.Any())
                {
                    // take the spectrum from PD, clone it and modify the cloned spectrum
                    MassSpectrum pdSpectrum = spectraToSearch[mySpectrumMatch.spectrum.SpectrumId];
                    MassSpectrum pdCloneSpectrum = this.ProcessingServices.SpectrumProcessingService.CloneSpectrum(this, pdSpectrum);
                    // use the new spectrum as input for the second search, e.g., accepted peaks of the first search
                    // remove all peaks from the cloned spectrum that are not in the second cleaned spectrum
                    Spectrum secondSpectrum = allResults[mySpectrumMatch.spectrum.SpectrumId].spectrumCleanedSS;
                    // Walks the peaks from the end so RemoveAt does not shift peaks that have not
                    // been checked yet; a peak is kept only if its mass index is a key in the
                    // engine's cleaned spectrum.
                    int i = pdCloneSpectrum.PeakCentroids.Count;
                    while (--i >= 0)
                    {
                        int massIndex = ChemicalUtils.GetMassIndex(pdCloneSpectrum.PeakCentroids[i].Position);
                        if (!secondSpectrum.Peaks.ContainsKey(massIndex))
                        {
                            pdCloneSpectrum.PeakCentroids.RemoveAt(i);
                        }
                    }
                    // Create a dictionary with the scan Id and the spectrum ID of the spectra that are inclued in a second 
                    // search
                    var clonedSpectra = new Dictionary<double, int>();

                    // persistSpectrum keeps the stripped clone as a template; the first precursor
                    // uses the clone itself and every further precursor clones the template again,
                    // so each precursor gets its own spectrum ID with the same peaks.
                    var persistSpectrum = pdCloneSpectrum;
                    // Target precursor keys come from a dictionary and are distinct, so Add cannot
                    // see a repeated key in this loop.
                    foreach (KeyValuePair<double, PrecusorResults> precResults in mySpectrumMatch.resultsSecondSearchTarget)
                    {
                        if (pdCloneSpectrum == null)
                        {
                            pdCloneSpectrum = this.ProcessingServices.SpectrumProcessingService.CloneSpectrum(this, persistSpectrum);
                        }

                        clonedSpectra.Add(precResults.Key, pdCloneSpectrum.Header.SpectrumID);
                        collectionSS.Add(pdCloneSpectrum);
                        pdCloneSpectrum = null;
                    }
                    foreach (var precResults in mySpectrumMatch.resultsSecondSearchDecoy)
                    {
                        // do not send the same precursor two times to the storage manager.
                        // One precursor in the second search decoy may be the same than in 
                        // the second target search, because the decoy spectrum is generated in a 
                        // special way from the first precursor
                        if (!clonedSpectra.ContainsKey(precResults.Key))
                        {
                            if (pdCloneSpectrum == null)
                            {
                                pdCloneSpectrum = this.ProcessingServices.SpectrumProcessingService.CloneSpectrum(this, persistSpectrum);
                            }
                            clonedSpectra.Add(precResults.Key, pdCloneSpectrum.Header.SpectrumID);
                            collectionSS.Add(pdCloneSpectrum);
                            pdCloneSpectrum = null;
                        }
                    }
                    // Only spectra that produced at least one clone get an entry in the result.
                    if (clonedSpectra.Any())
                    {
                        result.Add(mySpectrumMatch.spectrum.SpectrumId, clonedSpectra);
                    }
                }
            }
            // Sets the node number back to the value read before the loop, before persisting the
            // clones.
            base.ProcessingNodeNumber = nodeId;
            var dataAccessObject = new ProcessingNodesSpectraData();
            this.ProcessingServices.SpectrumProcessingService.PersistSpectra(this, collectionSS, true, true);
            // Links all clones of this package to the spectrum selector node found when the engine
            // was built.
            dataAccessObject.InsertNodeSpectrumConnections(this.WorkflowID, spectrumSelectorNode.ProcessingNodeNumber, collectionSS);
            return result;
        }

        /// <summary>
        /// Turns engine results into one assignment per searched spectrum and, when the second
        /// search is on, one per tried precursor; the decoy flag picks the decoy or target result
        /// set in both cases. First-search hits are tied to the original spectrum ID and
        /// second-search hits to the clone ID recorded for that precursor.
        /// </summary>
        private PeptideAssignmentsCollection AddScores(Dictionary<int, global::MSAmanda.Core.SpectrumMatchesCollection> searchResults, bool decoy, Dictionary<int, Dictionary<double, int>> pdCleanedSpectraSS, Dictionary<int, int> idValuePairsForSecondSearch, Dictionary<int, double> idValuePairsForPrecursorIntensity, Dictionary<int, double> idValuePairsForPrecursorMZ, Dictionary<int, double> idValuePairsForPrecursorMass, Dictionary<int, int> idValuePairsForPrecursorCharge, Dictionary<int, int> idValuePairsForSearchSpace, Dictionary<int, int> idValuePairsForIntensityRank, Dictionary<int, int> idValuePairsForPeakIndex, Dictionary<int, double> idValuePairsForPPMError, Dictionary<int, int> idValuePairsForSearchEngineRank)
        {
            PeptideAssignmentsCollection result = new PeptideAssignmentsCollection();
            foreach (var mySpectrumMatch in searchResults.Values)
            {
                List<PeptideHit> psmGroup = new List<PeptideHit>();
                PrecusorResults mixedHits = decoy ? mySpectrumMatch.resultsFirstSearchDecoy : mySpectrumMatch.resultsFirstSearchTarget;
                AddScoresForPrecusor(psmGroup, mixedHits, mySpectrumMatch.spectrum.SpectrumId, 1, idValuePairsForSecondSearch, idValuePairsForPrecursorIntensity, idValuePairsForPrecursorMZ, idValuePairsForPrecursorMass, idValuePairsForPrecursorCharge, idValuePairsForSearchSpace, idValuePairsForIntensityRank, idValuePairsForPeakIndex, idValuePairsForPPMError, idValuePairsForSearchEngineRank);
                // A spectrum whose hits were all filtered out in AddScoresForPrecusor produces no
                // assignment at all.
                if (psmGroup.Count> 0) {
                    AddPeptideSpectrumMatchesPD(result, mySpectrumMatch.spectrum.SpectrumId, mixedHits.numberOfPeptideCandidates, psmGroup);
                }

                if (PerformSecondSearch.Value)
                {
                    foreach (var queryResult in decoy ? mySpectrumMatch.resultsSecondSearchDecoy : mySpectrumMatch.resultsSecondSearchTarget)
                    {
                        List<PeptideHit> queryPsmGroup = new List<PeptideHit>();
                        AddScoresForPrecusor(queryPsmGroup, queryResult.Value, mySpectrumMatch.spectrum.SpectrumId, 2, idValuePairsForSecondSearch, idValuePairsForPrecursorIntensity, idValuePairsForPrecursorMZ, idValuePairsForPrecursorMass, idValuePairsForPrecursorCharge, idValuePairsForSearchSpace, idValuePairsForIntensityRank, idValuePairsForPeakIndex, idValuePairsForPPMError, idValuePairsForSearchEngineRank);
                        if (queryPsmGroup.Count > 0)
                        {
                            // Uses the clone ID stored for this precursor; every precursor key of
                            // both result sets was given an entry by
                            // CreateAndPersistCleanedSpectraSS, so the lookup finds it whenever
                            // that method ran on the same results.
                            AddPeptideSpectrumMatchesPD(result, pdCleanedSpectraSS[mySpectrumMatch.spectrum.SpectrumId][queryResult.Key], queryResult.Value.numberOfPeptideCandidates, queryPsmGroup);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Creates one host peptide hit per engine peptide of a precursor and records its extra
        /// values under the new PeptideID. Dictionary.Add throws if a PeptideID appears twice, so
        /// each created hit must get a new ID.
        /// </summary>
        private void AddScoresForPrecusor(List<PeptideHit> hits, PrecusorResults precResults, int spectrumID, int searchDepth, Dictionary<int, int> idValuePairsForSecondSearch, Dictionary<int, double> idValuePairsForPrecursorIntensity, Dictionary<int, double> idValuePairsForPrecursorMZ, Dictionary<int, double> idValuePairsForPrecursorMass, Dictionary<int, int> idValuePairsForPrecursorCharge, Dictionary<int, int> idValuePairsForSearchSpace, Dictionary<int, int> idValuePairsForIntensityRank, Dictionary<int, int> idValuePairsForPeakIndex, Dictionary<int, double> idValuePairsForPPMError, Dictionary<int, int> idValuePairsForSearchEngineRank)
        {
            // Results are grouped by internal score; each key is converted to the displayed score
            // and the whole group is skipped if either value is infinite or NaN or the converted
            // score is exactly zero.
            foreach (var scoreValue in precResults.Keys)
            {
                double convertedScore = global::MSAmanda.Core.MSAmandaEngine.InternalScore2MSAmandaScore(scoreValue);
                if (double.IsInfinity(scoreValue) || double.IsNaN(scoreValue) || double.IsNaN(convertedScore) || double.IsInfinity(convertedScore) || convertedScore == 0)
                {
                    continue;
                }
                foreach (var peptide in precResults[scoreValue])
                {
                    string sequence = Encoding.ASCII.GetString(peptide.Sequence);
                    PeptideHit myPeptide = ProcessingServices.PeptideHitService.CreatePeptideHit(
                        sequence, (short)peptide.NrIons, peptide.MatchedIons, (short)peptide.MissedCleavages, peptide.MSAmandaRank);
                    // Every protein ID in the nested references is added to the hit; the inner
                    // levels are only walked through, not otherwise used.
                    foreach (var dict in peptide.ProteinReferences.Values)
                    {
                        foreach (var pos in dict.Values)
                        {
                            foreach (var ref1 in pos)
                            {
                                myPeptide.AddProteinID(ref1);
                            }
                        }
                    }
                    // The modification array has a slot at each end for the termini, so slots 1 to
                    // Length-2 are residues and i-1 is the zero-based residue position; for
                    // example with Length 5, i runs from 1 to 3 and yields positions 0, 1 and 2.
                    // Fixed modifications are not added to the hit.
                    for (int i = 1; i < peptide.Modifications.Length - 1; i++)
                    {
                        if (peptide.Modifications[i] != null && !peptide.Modifications[i].Fixed)
                        {
                            myPeptide.AddModification(new PeptideModification(peptide.Modifications[i].ID, (i - 1)));
                        }
                    }
                    // The N-terminal slot is matched by title against the configured abbreviations
                    // in a fixed order, and only the first match is added: dynamic peptide N-term,
                    // then the two protein N-term ones, then the semi-static one.
                    if (peptide.Modifications[0] != null)
                    {
                        if (DynNMod.Modification != null && DynNMod.Modification.ID != NotFoundInDatabaseID && peptide.Modifications[0].Title == DynNMod.Modification.Abbreviation)
                        {
                            myPeptide.AddTerminalModification(new PeptideTerminalModification(DynNMod.Modification.ID, DynNMod.Modification.PositionType));
                        }
                        else if (DynNModProtein1.Modification != null && DynNModProtein1.Modification.ID != NotFoundInDatabaseID && peptide.Modifications[0].Title == DynNModProtein1.Modification.Abbreviation)
                        {
                            myPeptide.AddTerminalModification(new PeptideTerminalModification(DynNModProtein1.Modification.ID, DynNModProtein1.Modification.PositionType));
                        }
                        else if (DynNModProtein2.Modification != null && DynNModProtein2.Modification.ID != NotFoundInDatabaseID && peptide.Modifications[0].Title == DynNModProtein2.Modification.Abbreviation)
                        {
                            myPeptide.AddTerminalModification(new PeptideTerminalModification(DynNModProtein2.Modification.ID, DynNModProtein2.Modification.PositionType));
                        }
                        else if (SemiStatNMod != null && SemiStatNMod.Modification != null && SemiStatNMod.Modification.ID != NotFoundInDatabaseID && peptide.Modifications[0].Title == SemiStatNMod.Modification.Abbreviation) {
                            myPeptide.AddTerminalModification(new PeptideTerminalModification(SemiStatNMod.Modification.ID, SemiStatNMod.Modification.PositionType));
                        }
                    }
                    // The last slot is checked only against the dynamic C-terminal modification; a
                    // static C-terminal one is not added to the hit.
                    if (peptide.Modifications[peptide.Modifications.Length - 1] != null && DynCMod.Modification != null && DynCMod.Modification.ID != NotFoundInDatabaseID && peptide.Modifications[peptide.Modifications.Length - 1].Title == DynCMod.Modification.Abbreviation)
                    {
                        myPeptide.AddTerminalModification(new PeptideTerminalModification(DynCMod.Modification.ID, DynCMod.Modification.PositionType));
                    }
                    // Every hit is marked high confidence here, whatever its score.
                    myPeptide.Confidence = PeptideHitConfidenceLevel.High;
                    myPeptide.AddScore(Scores["AmandaScore"].ScoreID, convertedScore);
                    hits.Add(myPeptide);
                    idValuePairsForSecondSearch.Add(myPeptide.PeptideID, searchDepth);
                    idValuePairsForPrecursorIntensity.Add(myPeptide.PeptideID, peptide.Precursor.Intensity);
                    idValuePairsForPrecursorMZ.Add(myPeptide.PeptideID, peptide.Precursor.MOverZ);
                    idValuePairsForPrecursorMass.Add(myPeptide.PeptideID, peptide.Precursor.UnChargedMass);
                    idValuePairsForPrecursorCharge.Add(myPeptide.PeptideID, peptide.Precursor.Charge);
                    // All hits of one precursor share the same candidate count.
                    idValuePairsForSearchSpace.Add(myPeptide.PeptideID, precResults.numberOfPeptideCandidates);
                    idValuePairsForIntensityRank.Add(myPeptide.PeptideID, peptide.Precursor.Rank);
                    idValuePairsForSearchEngineRank.Add(myPeptide.PeptideID, peptide.MSAmandaRank);
                    // Reads the original spectrum from spectraToSearch. This must run before
                    // PerformSearch clears the collection after persisting.
                    var peakIdx = spectraToSearch[spectrumID].Precursor.IsotopeClusterPeakCentroids.FindClosestPeakIndex(peptide.Precursor.MOverZ);
                    idValuePairsForPeakIndex.Add(myPeptide.PeptideID, peakIdx);
                    idValuePairsForPPMError.Add(myPeptide.PeptideID, peptide.AvgMassDiffPPM);
                }

            }

        }


        /// <summary>
        /// Wraps one spectrum's hits, with the spectrum ID and candidate count, into an assignment
        /// and appends it to the collection being built.
        /// </summary>
        private void AddPeptideSpectrumMatchesPD(PeptideAssignmentsCollection mergedCollection, int pdSpectrumId, int numberOfPeptideCandidates, List<PeptideHit> hits)
        {
            PeptideAssignments psm = new PeptideAssignments(pdSpectrumId, numberOfPeptideCandidates, hits);
            mergedCollection.Add(psm);
        }

        /// <summary>
        /// When a validation node is attached, scans its workflow parameters for the decoy-search
        /// parameter identified by purpose and purpose details. If its value parses as a boolean
        /// that differs from UseDecoyDatabase, that value is adopted and written back to this
        /// node's parameters; with no validator, the node's own setting is kept.
        /// </summary>
        private void GetDecoyDatabaseSearchRequired()
        {
            if (m_resultValidationSink != null)
            {
                //  Get peptide validator
                foreach (var parameter in this.ProcessingServices.WorkflowRepository.GetWorkflow().WorkflowTree.GetNodeByProcessingNodeNumber(((IProcessingNode)m_resultValidationSink).ProcessingNodeNumber).Parameters)
                {

                    if (parameter.Value.IntendedPurpose == ParameterPurpose.PeptideValidationPerformDecoySearch && parameter.Value.PurposeDetails == "PeptideValidationPurpose/PerformDecoySearch")
                    {
                        try
                        {
                            bool doDecoySearch;
                            // A value that does not parse as a boolean leaves UseDecoyDatabase
                            // unchanged; only exceptions in this block reach the warning below.
                            bool parsed = Boolean.TryParse(parameter.Value.ValueToString(), out doDecoySearch);

                            if (parsed && doDecoySearch != UseDecoyDatabase.Value)
                            {
                                // Create a new dictionary to change the actual parameter to enable decoy search and don't show it again.
                                UseDecoyDatabase.Value = doDecoySearch;
                                Dictionary<string, ProcessingNodeParameter> myParameterList = new Dictionary<string, ProcessingNodeParameter>();
                                myParameterList.Add(UseDecoyDatabase.Name, UseDecoyDatabase);
                                this.ProcessingServices.WorkflowRepository.UpdateProcessingNodeParameters(this.WorkflowID, this.ProcessingNodeNumber, this.ProcessingNodeID, myParameterList, true);
                            }
                        }
                        catch
                        {
                            m_log.WarnFormat("Failed to get value from {0}", parameter.Value.ValueToString());
                        }
                    }
                }
                m_log.DebugFormat("Decoy search {0} be performed.", UseDecoyDatabase.Value ? "will" : "won't");
            }
        }

        /// <summary>
        /// Copies name, cleavage sites, inhibitors and offset from the host enzyme, then maps
        /// specificity: full, no-cleavage and semi set the engine's specificity directly.
        /// Unspecific clears the cleavage sites and Custom replaces them with a fixed site string;
        /// both leave Specificity at the value a new Enzyme object has.
        /// </summary>
        private Enzyme parseEnzyme(EnzymeParameter enzymeParam)
        {
            Enzyme myEnzyme = new Enzyme();
            myEnzyme.Name = enzymeParam.Enzyme.Name;
            myEnzyme.CleavageSites = enzymeParam.Enzyme.CleavageSites;
            myEnzyme.CleavageInhibitors = enzymeParam.Enzyme.CleavageInhibitors;
            myEnzyme.Offset = enzymeParam.Enzyme.Offset;

            if (enzymeParam.CleavageSpecificity == Thermo.Magellan.Proteomics.CleavageSpecificity.Full)
                myEnzyme.Specificity = global::MSAmanda.Utils.Enzyme.CLEAVAGE_SPECIFICITY.full;
            else if (enzymeParam.CleavageSpecificity == Thermo.Magellan.Proteomics.CleavageSpecificity.NoCleavage)
                myEnzyme.Specificity = global::MSAmanda.Utils.Enzyme.CLEAVAGE_SPECIFICITY.none;
            else if (enzymeParam.CleavageSpecificity == Thermo.Magellan.Proteomics.CleavageSpecificity.Semi)
                myEnzyme.Specificity = global::MSAmanda.Utils.Enzyme.CLEAVAGE_SPECIFICITY.semi;
            else if (enzymeParam.CleavageSpecificity == Thermo.Magellan.Proteomics.CleavageSpecificity.Unspecific)
                myEnzyme.CleavageSites = "";
            else if (enzymeParam.CleavageSpecificity == Thermo.Magellan.Proteomics.CleavageSpecificity.Custom)
                myEnzyme.CleavageSites = "X";

            return myEnzyme;
        }

        /// <summary>
        /// Selects the chosen ion option in chemicalData, forces monoisotopic masses, then copies
        /// the resulting series into the hidden ion booleans and saves them to the workflow. All
        /// four neutral-loss booleans take the single ammonia-loss flag, since the setting has no
        /// per-series neutral losses.
        /// </summary>
        private void SetIons(string p)
        {
            chemicalData.SetIons(this.IonSettings.Value);
            //--- ALWAYS MONOISOTOPIC
            chemicalData.UseMonoisotopicMass = UseMonoisotopic;
            // IONS CHOSEN
            this.UseAIons.Value = chemicalData.CurrentInstrumentSetting.UseAIon;
            this.UseBIons.Value = chemicalData.CurrentInstrumentSetting.UseBIon;
            this.UseCIons.Value = chemicalData.CurrentInstrumentSetting.UseCIon;
            this.UseXIons.Value = chemicalData.CurrentInstrumentSetting.UseXIon;
            this.UseYIons.Value = chemicalData.CurrentInstrumentSetting.UseYIon;
            this.UseZIons.Value = chemicalData.CurrentInstrumentSetting.UseZIon;
            // ION SPECIFIC NEUTRAL LOSSES
            // ONLY USED FOR EVERY ION TYPE TOGETHER AND NOT FOR EVERY ION TYPE SEPARATELY
            this.UseANeutralLossIons.Value = chemicalData.CurrentInstrumentSetting.UseAmmoniaLosses;
            this.UseBNeutralLossIons.Value = chemicalData.CurrentInstrumentSetting.UseAmmoniaLosses;
            this.UseYNeutralLossIons.Value = chemicalData.CurrentInstrumentSetting.UseAmmoniaLosses;
            this.UseZNeutralLossIons.Value = chemicalData.CurrentInstrumentSetting.UseAmmoniaLosses;
            Dictionary<string, ProcessingNodeParameter> myParameterList = new Dictionary<string, ProcessingNodeParameter>();
            myParameterList.Add(this.UseAIons.Name, this.UseAIons);
            myParameterList.Add(this.UseBIons.Name, this.UseBIons);
            myParameterList.Add(this.UseCIons.Name, this.UseCIons);
            myParameterList.Add(this.UseXIons.Name, this.UseXIons);
            myParameterList.Add(this.UseYIons.Name, this.UseYIons);
            myParameterList.Add(this.UseZIons.Name, this.UseZIons);
            myParameterList.Add(this.UseANeutralLossIons.Name, this.UseANeutralLossIons);
            myParameterList.Add(this.UseBNeutralLossIons.Name, this.UseBNeutralLossIons);
            myParameterList.Add(this.UseYNeutralLossIons.Name, this.UseYNeutralLossIons);
            myParameterList.Add(this.UseZNeutralLossIons.Name, this.UseZNeutralLossIons);
            this.ProcessingServices.WorkflowRepository.UpdateProcessingNodeParameters(this.WorkflowID, this.ProcessingNodeNumber, this.ProcessingNodeID, myParameterList, true);
        }

        /// <summary>
        /// Turns a percentage string into a fraction by taking the digits before the first "%":
        /// "75%" gives 0.75 and "100%" gives 1.0; a null string gives 1.
        /// </summary>
        private static double GetRatio(string p)
        {
            if (null == p) return 1;
            Regex pattern = new Regex(@"(\d+)\%");
            var match = pattern.Match(p);
            if (match.Groups.Count > 1) return
                double.Parse(match.Groups[1].Value) / 100.0;
            return 1;
        }

        /// <summary>
        /// Converts each buffered spectrum in dictionary order; the engine keys its results by the
        /// spectrum IDs copied here.
        /// </summary>
        private List<Spectrum> GetSpectraFromMassSpectrumCollection(Dictionary<int, MassSpectrum> spectrumCollection)
        {
            List<Spectrum> result = new List<Spectrum>();
            foreach (MassSpectrum spectrum in spectrumCollection.Values)
            {
                Spectrum AmandaSpec = GetSpectrumFromMassSpectrum(spectrum);
                result.Add(AmandaSpec);
            }
            return result;
        }

        /* Private Methods */
        private Spectrum GetSpectrumFromMassSpectrum(MassSpectrum pdSpectrum)
        {
            Spectrum amandaSpectrum = new Spectrum();
            amandaSpectrum.ScanNumber = pdSpectrum.Header.ScanNumbers[0];
            amandaSpectrum.SpectrumId = pdSpectrum.Header.SpectrumID;
            amandaSpectrum.Precursor.SetMassCharge(pdSpectrum.Precursor.MonoisotopicPeakCentroids[0].Position, (int)pdSpectrum.Precursor.Charge, true);
            amandaSpectrum.Precursor.Intensity = pdSpectrum.Precursor.MonoisotopicPeakCentroids[0].Intensity;
            amandaSpectrum.FragmentsPeaks = pdSpectrum.PeakCentroids.Select(pdPeak => AMassCentroidHelper.ToAMassCentroid(pdPeak)).ToList<AMassCentroid>();
            // Precursor isotope cluster peaks are only converted when the second search runs,
            // because only then can the engine try other precursors.
            if (PerformSecondSearch.Value)
            {
                amandaSpectrum.PrecursorsPeaks = pdSpectrum.Precursor.IsotopeClusterPeakCentroids.Select(pdPeak => AMassCentroidHelper.ToAMassCentroid(pdPeak)).ToList<AMassCentroid>();
            }
            return amandaSpectrum;
        }

        /// <summary>
        /// Builds the engine's modification list in the order static residue, static terminal,
        /// dynamic residue, dynamic terminal. The shared allreadyFixed set makes static residue
        /// modifications win: for example, with a static modification on C and a dynamic one on C
        /// and M, only the M variant of the dynamic one is added. Terminal modifications are kept
        /// out when a valid static one already covers the same terminus.
        /// </summary>
        private List<Modification> ParseModifications()
        {
            List<Modification> myModifs = new List<Modification>();
            HashSet<char> allreadyFixed = new HashSet<char>();
            
            AddNonTerminalModification(myModifs, StatMod_1, true, false, false, allreadyFixed);
            AddNonTerminalModification(myModifs, StatMod_2, true, false, false, allreadyFixed);
            AddNonTerminalModification(myModifs, StatMod_3, true, false, false, allreadyFixed);

            AddTerminalModification(myModifs, StatNMod, true, true, false, false);
            AddTerminalModification(myModifs, StatCMod, true, false, true, false);
            
            // The static protein N-terminal modification is only used when there is no valid
            // static peptide N-terminal modification, since that would already cover every protein
            // N-terminus.
            if (StatNModProtein != null && (StatNMod == null || StatNMod.Modification == null || StatNMod.Modification.ID == NotFoundInDatabaseID))
            {
                AddTerminalModification(myModifs, StatNModProtein, true, true, false, true);
            }

            AddNonTerminalModification(myModifs, DynMod_1, false, false, false, allreadyFixed);
            AddNonTerminalModification(myModifs, DynMod_2, false, false, false, allreadyFixed);
            AddNonTerminalModification(myModifs, DynMod_3, false, false, false, allreadyFixed);
            AddNonTerminalModification(myModifs, DynMod_4, false, false, false, allreadyFixed);
            AddNonTerminalModification(myModifs, DynMod_5, false, false, false, allreadyFixed);
            AddNonTerminalModification(myModifs, DynMod_6, false, false, false, allreadyFixed);
            AddNonTerminalModification(myModifs, DynMod_7, false, false, false, allreadyFixed);
            AddNonTerminalModification(myModifs, DynMod_8, false, false, false, allreadyFixed);
            AddNonTerminalModification(myModifs, DynMod_9, false, false, false, allreadyFixed);
            AddNonTerminalModification(myModifs, DynMod_10, false, false, false, allreadyFixed);
            // The second ten dynamic modifications go through the same call as the first ten, with
            // the same fixed-residue check.
            foreach (var dynMod in new[] { DynMod_11, DynMod_12, DynMod_13, DynMod_14, DynMod_15, DynMod_16, DynMod_17, DynMod_18, DynMod_19, DynMod_20 })
                AddNonTerminalModification(myModifs, dynMod, false, false, false, allreadyFixed);

            if (DynNMod != null && (StatNMod == null || StatNMod.Modification == null || StatNMod.Modification.ID == NotFoundInDatabaseID))
            {
                AddTerminalModification(myModifs, DynNMod, false, true, false, false);
            }
            if (DynCMod != null && (StatCMod == null || StatCMod.Modification == null || StatCMod.Modification.ID == NotFoundInDatabaseID))
            {
                AddTerminalModification(myModifs, DynCMod, false, false, true, false);
            }
            if (DynNModProtein1 != null && (StatNMod == null || StatNMod.Modification == null || StatNMod.Modification.ID == NotFoundInDatabaseID) && (StatNModProtein == null || StatNModProtein.Modification == null || StatNModProtein.Modification.ID == NotFoundInDatabaseID))
            {
                AddTerminalModification(myModifs, DynNModProtein1, false, true, false, true);
            }
            if (DynNModProtein2 != null && (StatNMod == null || StatNMod.Modification == null || StatNMod.Modification.ID == NotFoundInDatabaseID) && (StatNModProtein == null || StatNModProtein.Modification == null || StatNModProtein.Modification.ID == NotFoundInDatabaseID))
            {
                AddTerminalModification(myModifs, DynNModProtein2, false, true, false, true);
            }
            
            return myModifs;
        }
        /// <summary>
        /// Adds one engine modification per selected residue, carrying that residue's neutral-loss
        /// masses. Static entries claim their residue in fixedAAs and a later static entry for a
        /// claimed residue is dropped; dynamic entries are dropped for any claimed residue. Nothing
        /// is added when the parameter, its modification, or its first residue is missing or has
        /// the not-found ID -1.
        /// </summary>
        private void AddNonTerminalModification(List<Modification> myModifs, ModificationParameter modif, bool fix, bool nTerm, bool cTerm, HashSet<char> fixedAAs)
        {
            if (modif != null && modif.Modification != null && modif.Modification.ID != NotFoundInDatabaseID && modif.Acids.Length > 0 && modif.Acids[0].ID != NotFoundInDatabaseID)
            {

                foreach (var aa in modif.Acids)
                {
                    // Single throws unless the modification has exactly one target for this
                    // residue.
                    var target = modif.Modification.ModificationTargets.Single(t => t.AminoAcid == aa.ID);
                    var neutralLosses = new double[target.NeutralLosses.Count()];
                    int i = 0;
                    foreach (var nl in target.NeutralLosses)
                    {
                        neutralLosses[i] = nl.MonoisotopicMass;
                        i++;
                    }
                    // Reached by every static entry and by dynamic entries on unclaimed residues;
                    // the inner check then drops a static entry whose residue is already claimed.
                    if (fix || !fixedAAs.Contains(aa.OneLetterCode) )
                    {
                        if (fix)
                        {
                            if (fixedAAs.Contains(aa.OneLetterCode))
                            {
                                continue;
                            }
                            fixedAAs.Add(aa.OneLetterCode);
                        }
                        Modification mod = new Modification(modif.Modification.Abbreviation,
                                                            modif.Modification.ModificationName,
                                                            modif.Modification.DeltaMass,
                                                            modif.Modification.DeltaAverageMass,
                                                            aa.OneLetterCode, fix, neutralLosses, nTerm, cTerm, modif.Modification.ID, false, false);
                        myModifs.Add(mod);
                    }
                }
            }
        }
        /// <summary>
        /// Adds one engine modification per target of a terminal modification, using the target's
        /// residue letter and neutral-loss masses; nothing is added for a missing modification or
        /// the not-found ID -1. Unlike the residue version it does not consult the fixed-residue
        /// set.
        /// </summary>
        private void AddTerminalModification(List<Modification> myModifs, PeptideTerminusModificationParameter modif, bool fix, bool nTerm, bool cTerm, bool protein, bool semiFixed = false)
        {

            if (modif != null && modif.Modification != null && modif.Modification.ID != NotFoundInDatabaseID)
            {
                Thermo.Magellan.BL.Data.AminoAcid[] aminoAcidRepository = this.ProcessingServices.AminoAcidRepository.GetAllAminoAcids();
                foreach (var target in modif.Modification.ModificationTargets)
                {
                    // First throws if the amino acid repository has no entry with the target's ID.
                    Thermo.Magellan.BL.Data.AminoAcid aa = aminoAcidRepository.Where(a => a.ID == (int)target.AminoAcid).First();
                    var neutralLosses = new double[target.NeutralLosses.Count()];
                    int i = 0;
                    foreach (var nl in target.NeutralLosses)
                    {
                        neutralLosses[i] = nl.MonoisotopicMass;
                        i++;
                    }
                    Modification mod = new Modification(modif.Modification.Abbreviation,
                                                                modif.Modification.ModificationName,
                                                                modif.Modification.DeltaMass,
                                                                modif.Modification.DeltaAverageMass,
                                                                aa.OneLetterCode, fix, neutralLosses, nTerm, cTerm, modif.Modification.ID, protein, semiFixed);
                    myModifs.Add(mod);
                }
            }
        }

        /// <summary>
        /// Returns a single target/decoy pair; the decoy entry is only filled when decoy search is
        /// on, with a reversed copy of the target database named "decoy".
        /// </summary>
        private List<FastaDBFile> PrepareFastaFiles()
        {
            List<FastaDBFile> fastaList = new List<FastaDBFile>();
            FastaFile targetFile = FastaDatabase.Value;
            FastaDBFile fastaContainer = new FastaDBFile();
            AFastaFile targetFastaFile = new AFastaFile { FullPath = targetFile.FullPhysicalFileName, NeatName = targetFile.VirtualFileName };
            fastaContainer.fastaTarged = targetFastaFile;
            if (UseDecoyDatabase.Value)
            {
                string decoyPath = FastaFileReverser.ReverseDatabase(targetFile.FullPhysicalFileName, false);
                AFastaFile decoytFastaFile = new AFastaFile { FullPath = decoyPath, NeatName = "decoy" };
                fastaContainer.fastaDecoy = decoytFastaFile;

            }
            fastaList.Add(fastaContainer);
            return fastaList;
        }

        /// <summary>
        /// This method returnes the start and the end of the charges
        /// </summary>
        /// <param name="chargeEStart">out: start e-charge</param>
        /// <param name="chargeEEnd">out: end e-charge</param>
        private void GetStartEndChargesSS(out int chargeEStart, out int chargeEEnd)
        {
            int chargeStart = 2; int chargeEnd = 3;
            switch (ChargeStates.Value)
            {
                case CHARGE2: chargeStart = 2; chargeEnd = 2;
                    break;
                case CHARGE23: chargeStart = 2; chargeEnd = 3;
                    break;
                case CHARGE2345: chargeStart = 2; chargeEnd = 5;
                    break;
                case CHARGE234: chargeStart = 2; chargeEnd = 4;
                    break;
                case CHARGE3: chargeStart = 3; chargeEnd = 3;
                    break;
                case CHARGE34: chargeStart = 3; chargeEnd = 4;
                    break;
                default:
                    break;
            }
            chargeEStart = chargeStart;
            chargeEEnd = chargeEnd;
        }

        /// <summary>
        /// Shows the message in the host's processing messages and repeats it in the debug log.
        /// </summary>
        private void SendAndLogMessage(string mess)
        {
            this.SendProcessingMessage(mess);
            m_log.Debug(mess);
        }

        /// <summary>
        /// Engine messages flagged for the debug log go only there; all others are also shown to
        /// the user through SendAndLogMessage.
        /// </summary>
        private void amandaSearch_MessageNotificationEvent(object sender, global::MSAmanda.Core.MessageEventArgs args)
        {
            if (args.SendToDebugLog)
            {
                m_log.Debug(args.Message);
            }
            else
            {
                this.SendAndLogMessage(args.Message);
            }

        }
        #endregion

    }
}
