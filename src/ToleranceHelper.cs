/*
 * Converts a Proteome Discoverer mass tolerance into an MSAmanda tolerance, mapping its unit to
 * Dalton or PPM.
 */
using MSAmanda.Utils;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.BL.Data;

namespace ProteomeDiscoverer.MSAmanda
{
    public static class ToleranceHelper
    {
        public static Tolerance ToTolerance(this MassToleranceParameter PDTolerance)
        {
            double tol = PDTolerance.Value.Tolerance;
            MassUnit unit;
            switch (PDTolerance.Value.Unit)
            {
                // Da and nonstandard mass both map to Dalton without rescaling.
                case MassToleranceUnit.Da:
                case MassToleranceUnit.NonStandardMass:
                    unit = MassUnit.Dalton;
                    break;
                case MassToleranceUnit.PPM:
                    unit = MassUnit.PPM;
                    break;
                case MassToleranceUnit.mDa:
                    // Millidalton is rescaled to Dalton, so 5 mDa becomes 0.005 Da.
                    tol *= 0.001;
                    unit = MassUnit.Dalton;
                    break;
                // Any other unit keeps its value unchanged and is treated as Dalton.
                default:
                    unit = MassUnit.Dalton;
                    break;
            }
            return new Tolerance(tol, unit);
        }
    }
}
