// Stand-in for the host program's spectrum types (Thermo.Magellan.MassSpec): plain in-memory data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Thermo.Magellan.MassSpec
{
    public enum MassToleranceUnit { Da, mDa, PPM, NonStandardMass }

    public class MassCentroid
    {
        public double Position { get; set; }
        public double Intensity { get; set; }
        public int Charge { get; set; }

        public MassCentroid Clone() => new MassCentroid { Position = Position, Intensity = Intensity, Charge = Charge };
    }

    public class MassCentroidCollection : List<MassCentroid>
    {
        /// <summary>Index of the peak nearest to the given m/z, or -1 for an empty collection.</summary>
        public int FindClosestPeakIndex(double position)
        {
            int best = -1;
            for (int i = 0; i < Count; i++)
            {
                if (best < 0 || Math.Abs(this[i].Position - position) < Math.Abs(this[best].Position - position))
                    best = i;
            }
            return best;
        }
    }

    public class SpectrumHeader
    {
        public int SpectrumID { get; set; }
        public List<int> ScanNumbers { get; set; } = new List<int>();
    }

    public class PrecursorInfo
    {
        public int Charge { get; set; }
        public MassCentroidCollection MonoisotopicPeakCentroids { get; set; } = new MassCentroidCollection();
        public MassCentroidCollection IsotopeClusterPeakCentroids { get; set; } = new MassCentroidCollection();
    }

    public class MassSpectrum
    {
        public SpectrumHeader Header { get; set; } = new SpectrumHeader();
        public PrecursorInfo Precursor { get; set; } = new PrecursorInfo();
        public MassCentroidCollection PeakCentroids { get; set; } = new MassCentroidCollection();

        /// <summary>A deep copy under another spectrum ID.</summary>
        public MassSpectrum Clone(int spectrumId)
        {
            var copy = new MassSpectrum();
            copy.Header.SpectrumID = spectrumId;
            copy.Header.ScanNumbers.AddRange(Header.ScanNumbers);
            copy.Precursor.Charge = Precursor.Charge;
            copy.Precursor.MonoisotopicPeakCentroids.AddRange(Precursor.MonoisotopicPeakCentroids.Select(p => p.Clone()));
            copy.Precursor.IsotopeClusterPeakCentroids.AddRange(Precursor.IsotopeClusterPeakCentroids.Select(p => p.Clone()));
            copy.PeakCentroids.AddRange(PeakCentroids.Select(p => p.Clone()));
            return copy;
        }
    }

    public class MassSpectrumCollection : List<MassSpectrum>
    {
    }
}

namespace Thermo.Magellan.Proteomics
{
    public enum CleavageSpecificity { Full, Semi, NoCleavage, Unspecific, Custom }
}
