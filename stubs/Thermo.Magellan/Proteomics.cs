// Stand-in for the host program's enzyme and modification records (Thermo.Magellan.Proteomics).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Thermo.Magellan.BL.Data;

namespace Thermo.Magellan.Proteomics
{
    public class Enzyme
    {
        public string Name { get; set; }
        public string CleavageSites { get; set; }
        public string CleavageInhibitors { get; set; }
        public int Offset { get; set; }
    }

    public enum PositionType { Any, Any_N_Terminus, Any_C_Terminus, Protein_N_Terminus }

    public class NeutralLoss
    {
        public double MonoisotopicMass { get; set; }
    }

    public class ModificationTarget
    {
        /// <summary>The residue's ID in the amino acid repository.</summary>
        public int AminoAcid { get; set; }
        public NeutralLoss[] NeutralLosses { get; set; } = new NeutralLoss[0];
    }

    public class Modification
    {
        private static readonly Dictionary<string, int> IdsByName = new Dictionary<string, int>();
        private static readonly Dictionary<string, PositionType> Termini = new Dictionary<string, PositionType>
        {
            { "Any N-Terminus", PositionType.Any_N_Terminus },
            { "Any C-Terminus", PositionType.Any_C_Terminus },
            { "Protein N-Terminus", PositionType.Protein_N_Terminus },
        };

        private string m_text;

        public int ID { get; set; }
        public string Abbreviation { get; set; }
        public string ModificationName { get; set; }
        public double DeltaMass { get; set; }
        public double DeltaAverageMass { get; set; }
        public PositionType PositionType { get; set; }
        public ModificationTarget[] ModificationTargets { get; set; } = new ModificationTarget[0];

        public override string ToString() => m_text;

        /// <summary>
        /// Reads "Name / +mass Da (residues)", such as "Phospho / +79.966331 Da (S, T)", or a terminal
        /// one, such as "Acetyl / +42.010565 Da (Any N-Terminus)", which targets any residue.
        /// One name keeps one ID.
        /// </summary>
        public static Modification Parse(string text)
        {
            Match match = Regex.Match(text, @"^(?<name>.+?) / (?<mass>[+-]?\d+(\.\d+)?) Da \((?<where>.+)\)$");
            if (!match.Success)
                throw new FormatException($"'{text}' is not a modification such as 'Oxidation / +15.994915 Da (M)'.");
            string name = match.Groups["name"].Value;
            double mass = double.Parse(match.Groups["mass"].Value, CultureInfo.InvariantCulture);
            string where = match.Groups["where"].Value;
            PositionType position;
            AminoAcid[] acids;
            if (Termini.TryGetValue(where, out position))
            {
                acids = new[] { AminoAcidRepository.AnyResidue };
            }
            else
            {
                position = PositionType.Any;
                acids = where.Split(',').Select(letter => AminoAcidRepository.ByLetter(letter.Trim())).ToArray();
            }
            int id;
            lock (IdsByName)
            {
                if (!IdsByName.TryGetValue(name, out id))
                    IdsByName[name] = id = IdsByName.Count + 1;
            }
            return new Modification
            {
                m_text = text, ID = id, Abbreviation = name, ModificationName = name, DeltaMass = mass, DeltaAverageMass = mass,
                PositionType = position, ModificationTargets = acids.Select(a => new ModificationTarget { AminoAcid = a.ID }).ToArray()
            };
        }
    }
}
