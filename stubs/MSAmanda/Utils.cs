// Small working replacement for the search engine's helper types (MSAmanda.Utils): spectra, masses,
// tolerances, ion settings, enzymes, modifications and FASTA files, written from what the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MSAmanda.Utils
{
    public enum MassUnit { Dalton, PPM }

    public class Tolerance
    {
        public Tolerance(double value, MassUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }
        public MassUnit Unit { get; }

        /// <summary>The tolerance in daltons at the given mass.</summary>
        public double InDalton(double mass) => Unit == MassUnit.PPM ? mass * Value * 1e-6 : Value;
    }

    public class AMassCentroid
    {
        public double Position { get; set; }
        public double Intensity { get; set; }
        public int Charge { get; set; }
    }

    public static class ChemicalUtils
    {
        public const double Proton = 1.00727646688;
        public const double Hydrogen = 1.00782503207;
        public const double Water = 18.0105646837;
        public const double Ammonia = 17.0265491015;
        public const double CarbonMonoxide = 27.9949146221;

        /// <summary>Monoisotopic residue masses of the 20 amino acids.</summary>
        public static readonly Dictionary<char, double> ResidueMasses = new Dictionary<char, double>
        {
            { 'G', 57.02146 }, { 'A', 71.03711 }, { 'S', 87.03203 }, { 'P', 97.05276 }, { 'V', 99.06841 },
            { 'T', 101.04768 }, { 'C', 103.00919 }, { 'L', 113.08406 }, { 'I', 113.08406 }, { 'N', 114.04293 },
            { 'D', 115.02694 }, { 'Q', 128.05858 }, { 'K', 128.09496 }, { 'E', 129.04259 }, { 'M', 131.04049 },
            { 'H', 137.05891 }, { 'F', 147.06841 }, { 'R', 156.10111 }, { 'Y', 163.06333 }, { 'W', 186.07931 },
        };

        /// <summary>An integer key for an m/z value, at a resolution of 0.001.</summary>
        public static int GetMassIndex(double mz) => (int)Math.Round(mz * 1000);
    }

    public class Precursor
    {
        public double MOverZ { get; set; }
        public double UnChargedMass { get; set; }
        public int Charge { get; set; }
        public double Intensity { get; set; }
        /// <summary>The precursor peak's intensity rank among the spectrum's precursor peaks (1: most intense).</summary>
        public int Rank { get; set; } = 1;

        /// <summary>Sets the precursor from its m/z (isMOverZ) or its uncharged mass, and its charge (at least 1).</summary>
        public void SetMassCharge(double value, int charge, bool isMOverZ)
        {
            Charge = Math.Max(1, charge);
            MOverZ = isMOverZ ? value : value / Charge + ChemicalUtils.Proton;
            UnChargedMass = (MOverZ - ChemicalUtils.Proton) * Charge;
        }
    }

    public class Spectrum
    {
        public int ScanNumber { get; set; }
        public int SpectrumId { get; set; }
        public Precursor Precursor { get; set; } = new Precursor();
        public List<AMassCentroid> FragmentsPeaks { get; set; } = new List<AMassCentroid>();
        public List<AMassCentroid> PrecursorsPeaks { get; set; } = new List<AMassCentroid>();
        /// <summary>The fragment peaks keyed by ChemicalUtils.GetMassIndex of their m/z.</summary>
        public Dictionary<int, AMassCentroid> Peaks { get; set; } = new Dictionary<int, AMassCentroid>();
    }

    public class InstrumentSetting
    {
        public bool UseAIon { get; set; }
        public bool UseBIon { get; set; }
        public bool UseCIon { get; set; }
        public bool UseXIon { get; set; }
        public bool UseYIon { get; set; }
        public bool UseZIon { get; set; }
        public bool UseWaterLosses { get; set; }
        public bool UseAmmoniaLosses { get; set; }
        /// <summary>Hydrogens added to the z ion, one entry a z series: 0 for "z", 1 for "z+1", 2 for "z+2".</summary>
        public List<int> ZIonHydrogens { get; } = new List<int>();

        /// <summary>Reads an ion option such as "b,y,H2O,NH3" or "c,y,z+1,z+2"; "Imm" is taken and not used.</summary>
        public static InstrumentSetting Parse(string option)
        {
            var setting = new InstrumentSetting();
            foreach (string ion in option.Split(',').Select(i => i.Trim()))
            {
                switch (ion)
                {
                    case "a": setting.UseAIon = true; break;
                    case "b": setting.UseBIon = true; break;
                    case "c": setting.UseCIon = true; break;
                    case "x": setting.UseXIon = true; break;
                    case "y": setting.UseYIon = true; break;
                    case "H2O": setting.UseWaterLosses = true; break;
                    case "NH3": setting.UseAmmoniaLosses = true; break;
                    case "Imm": break;
                    default:
                        if (!ion.StartsWith("z"))
                            throw new ArgumentException($"Unknown ion type '{ion}' in '{option}'.");
                        setting.UseZIon = true;
                        setting.ZIonHydrogens.Add(ion == "z" ? 0 : int.Parse(ion.Substring(2)));
                        break;
                }
            }
            return setting;
        }
    }

    public class ChemicalData
    {
        private readonly Dictionary<string, InstrumentSetting> m_settings = new Dictionary<string, InstrumentSetting>();

        public InstrumentSetting CurrentInstrumentSetting { get; private set; }
        public bool UseMonoisotopicMass { get; set; } = true;

        public void ReadIonSettingsFromString(string[] options)
        {
            foreach (string option in options)
                m_settings[option] = InstrumentSetting.Parse(option);
        }

        public void SetIons(string option)
        {
            if (!m_settings.TryGetValue(option, out InstrumentSetting setting))
                throw new ArgumentException($"Ion setting '{option}' was not read.");
            CurrentInstrumentSetting = setting;
        }
    }

    public class Modification
    {
        public Modification(string title, string fullName, double monoisotopicMass, double averageMass, char aminoAcid, bool fix,
            double[] neutralLosses, bool nTerminal, bool cTerminal, int id, bool protein, bool semiFixed)
        {
            Title = title;
            FullName = fullName;
            MonoisotopicMass = monoisotopicMass;
            AverageMass = averageMass;
            AminoAcid = aminoAcid;
            Fixed = fix;
            NeutralLosses = neutralLosses;
            NTerminal = nTerminal;
            CTerminal = cTerminal;
            ID = id;
            Protein = protein;
            SemiFixed = semiFixed;
        }

        public string Title { get; }
        public string FullName { get; }
        public double MonoisotopicMass { get; }
        public double AverageMass { get; }
        /// <summary>The residue it sits on; 'X' stands for any residue.</summary>
        public char AminoAcid { get; }
        public bool Fixed { get; }
        public double[] NeutralLosses { get; }
        public bool NTerminal { get; }
        public bool CTerminal { get; }
        public int ID { get; }
        public bool Protein { get; }
        public bool SemiFixed { get; }

        internal bool Fits(char residue) => AminoAcid == 'X' || AminoAcid == residue;
    }

    public class Enzyme
    {
        public enum CLEAVAGE_SPECIFICITY { full, none, semi }

        public string Name { get; set; }
        public string CleavageSites { get; set; } = "";
        public string CleavageInhibitors { get; set; } = "";
        public int Offset { get; set; }
        public CLEAVAGE_SPECIFICITY Specificity { get; set; }
    }

    public class AFastaFile
    {
        public string FullPath { get; set; }
        public string NeatName { get; set; }
    }

    public class FastaDBFile
    {
        public AFastaFile fastaTarged { get; set; }
        public AFastaFile fastaDecoy { get; set; }
    }

    public enum ChargeDeterminationAlgo { AmandaDetermined, PDDetermined }

    public static class FastaFileReverser
    {
        /// <summary>
        /// Writes the FASTA file's entries with reversed sequences to a new file under the temp folder
        /// and returns its path; each call writes a file of its own, so <paramref name="overwrite"/> is not needed.
        /// </summary>
        public static string ReverseDatabase(string path, bool overwrite)
        {
            string decoyPath = Path.Combine(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(path)}_decoy_{Guid.NewGuid():N}.fasta");
            using (var writer = new StreamWriter(decoyPath))
            {
                foreach (var protein in FastaReader.Read(path))
                {
                    writer.WriteLine(">REV_" + protein.Header);
                    writer.WriteLine(new string(protein.Sequence.Reverse().ToArray()));
                }
            }
            return decoyPath;
        }
    }

    internal static class FastaReader
    {
        /// <summary>The entries of a FASTA file in file order: header (without '>') and sequence.</summary>
        internal static List<(string Header, string Sequence)> Read(string path)
        {
            var proteins = new List<(string Header, string Sequence)>();
            string header = null;
            var sequence = new System.Text.StringBuilder();
            foreach (string line in File.ReadLines(path).Append(">"))
            {
                if (line.StartsWith(">"))
                {
                    if (header != null)
                        proteins.Add((header, sequence.ToString()));
                    header = line.Substring(1).Trim();
                    sequence.Clear();
                }
                else
                {
                    sequence.Append(line.Trim().ToUpperInvariant());
                }
            }
            return proteins;
        }
    }
}
