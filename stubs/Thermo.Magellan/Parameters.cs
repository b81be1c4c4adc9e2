// Stand-in for the host program's node parameters (Thermo.Magellan.BL.Data): each parameter reads
// the value string that a stored workflow holds and writes it back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;

namespace Thermo.Magellan.BL.Data
{
    public abstract class ProcessingNodeParameter
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public ParameterPurpose IntendedPurpose { get; set; }
        public string PurposeDetails { get; set; }

        public abstract string ValueToString();

        /// <summary>Reads a value as a stored workflow holds it; an empty string leaves the parameter unset.</summary>
        public void ValueFromXml(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                ReadValue(value.Trim());
        }

        protected abstract void ReadValue(string value);

        protected static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    }

    public class IntegerParameter : ProcessingNodeParameter
    {
        public int Value { get; set; }
        public int MinValue { get; set; } = int.MinValue;
        public int MaxValue { get; set; } = int.MaxValue;

        public override string ValueToString() => Value.ToString(CultureInfo.InvariantCulture);

        protected override void ReadValue(string value)
        {
            int parsed = int.Parse(value, CultureInfo.InvariantCulture);
            if (parsed < MinValue || parsed > MaxValue)
                throw new ArgumentOutOfRangeException(Name, $"{Name} = {value} does not lie between {MinValue} and {MaxValue}.");
            Value = parsed;
        }
    }

    public class RangeValidator
    {
        public RangeValidator(string minimum, string maximum)
        {
            Minimum = double.Parse(minimum, CultureInfo.InvariantCulture);
            Maximum = double.Parse(maximum, CultureInfo.InvariantCulture);
        }

        public double Minimum { get; }
        public double Maximum { get; }
    }

    public class DoubleParameter : ProcessingNodeParameter
    {
        public DoubleParameter()
        {
        }

        public DoubleParameter(double value, RangeValidator range)
        {
            Value = value;
            MinValue = range.Minimum;
            MaxValue = range.Maximum;
        }

        public double Value { get; set; }
        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;

        public override string ValueToString() => Text(Value);

        protected override void ReadValue(string value)
        {
            double parsed = double.Parse(value, CultureInfo.InvariantCulture);
            if (parsed < MinValue || parsed > MaxValue)
                throw new ArgumentOutOfRangeException(Name, $"{Name} = {value} does not lie between {Text(MinValue)} and {Text(MaxValue)}.");
            Value = parsed;
        }
    }

    public class BooleanParameter : ProcessingNodeParameter
    {
        public bool Value { get; set; }

        public override string ValueToString() => Value ? "true" : "false";

        protected override void ReadValue(string value) => Value = bool.Parse(value);
    }

    public class MassTolerance
    {
        public double Tolerance { get; set; }
        public MassToleranceUnit Unit { get; set; }
    }

    public class MassToleranceParameter : ProcessingNodeParameter
    {
        private static readonly Dictionary<string, MassToleranceUnit> Units = new Dictionary<string, MassToleranceUnit>(StringComparer.OrdinalIgnoreCase)
        {
            { "Da", MassToleranceUnit.Da }, { "mDa", MassToleranceUnit.mDa }, { "ppm", MassToleranceUnit.PPM }, { "mmu", MassToleranceUnit.NonStandardMass }
        };

        public MassTolerance Value { get; set; } = new MassTolerance();

        public override string ValueToString() => Text(Value.Tolerance) + " " + Units.First(u => u.Value == Value.Unit).Key;

        protected override void ReadValue(string value)
        {
            string[] parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !Units.TryGetValue(parts[1], out MassToleranceUnit unit))
                throw new FormatException($"'{value}' is not a mass tolerance such as '5 ppm' or '0.02 Da'.");
            Value = new MassTolerance { Tolerance = double.Parse(parts[0], CultureInfo.InvariantCulture), Unit = unit };
        }
    }

    public class SelectionParameter<T> : ProcessingNodeParameter
    {
        private readonly List<T> m_options;

        public SelectionParameter(List<T> options)
        {
            m_options = options;
        }

        public T Value { get; set; }

        public override string ValueToString() => Value?.ToString();

        protected override void ReadValue(string value)
        {
            if (!m_options.Any(o => o.ToString() == value))
                throw new ArgumentException($"'{value}' is not one of: {string.Join(" | ", m_options)}.");
            Value = m_options.First(o => o.ToString() == value);
        }
    }

    public class FastaFile
    {
        public string FullPhysicalFileName { get; set; }
        public string VirtualFileName { get; set; }
    }

    public class FastaFileParameter : ProcessingNodeParameter
    {
        public FastaFile Value { get; set; }

        public override string ValueToString() => Value?.FullPhysicalFileName;

        protected override void ReadValue(string value)
        {
            Value = new FastaFile { FullPhysicalFileName = System.IO.Path.GetFullPath(value), VirtualFileName = System.IO.Path.GetFileName(value) };
        }
    }

    public class EnzymeParameter : ProcessingNodeParameter
    {
        private static readonly Enzyme[] Known =
        {
            new Enzyme { Name = "Trypsin", CleavageSites = "KR", CleavageInhibitors = "P", Offset = 1 },
            new Enzyme { Name = "Lys-C", CleavageSites = "K", CleavageInhibitors = "P", Offset = 1 },
            new Enzyme { Name = "Asp-N", CleavageSites = "D", CleavageInhibitors = "", Offset = 0 },
        };

        public Enzyme Enzyme { get; set; }
        public CleavageSpecificity CleavageSpecificity { get; set; }

        public override string ValueToString() => Enzyme == null ? null : $"{Enzyme.Name} ({CleavageSpecificity})";

        /// <summary>Reads "Name (Specificity)", such as "Trypsin (Full)" or "Trypsin (Semi)".</summary>
        protected override void ReadValue(string value)
        {
            Match match = Regex.Match(value, @"^(.+?) \((\w+)\)$");
            Enzyme enzyme = match.Success ? Known.FirstOrDefault(e => e.Name == match.Groups[1].Value) : null;
            if (enzyme == null || !Enum.TryParse(match.Groups[2].Value, out CleavageSpecificity specificity))
                throw new ArgumentException($"'{value}' is not an enzyme such as 'Trypsin (Full)'; known: {string.Join(", ", Known.Select(e => e.Name))}.");
            Enzyme = enzyme;
            CleavageSpecificity = specificity;
        }
    }

    public class ModificationParameter : ProcessingNodeParameter
    {
        public Modification Modification { get; set; }
        public AminoAcid[] Acids { get; set; } = new AminoAcid[0];

        public override string ValueToString() => Modification?.ToString();

        protected override void ReadValue(string value)
        {
            Modification = Modification.Parse(value);
            Acids = Modification.ModificationTargets.Select(t => AminoAcidRepository.All.First(a => a.ID == t.AminoAcid)).ToArray();
        }
    }

    public class PeptideTerminusModificationParameter : ProcessingNodeParameter
    {
        public Modification Modification { get; set; }

        public override string ValueToString() => Modification?.ToString();

        protected override void ReadValue(string value) => Modification = Modification.Parse(value);
    }
}
