/*
 * Extension method that copies a Proteome Discoverer mass centroid's position, intensity and
 * charge into a new MSAmanda centroid object.
 */
using Thermo.Magellan.MassSpec;

namespace ProteomeDiscoverer.MSAmanda
{
    public static class AMassCentroidHelper
    {
        public static global::MSAmanda.Utils.AMassCentroid ToAMassCentroid(this MassCentroid pdMassCentroid)
        {
            return new global::MSAmanda.Utils.AMassCentroid()
            {
                Position = pdMassCentroid.Position,
                Intensity = pdMassCentroid.Intensity,
                Charge = pdMassCentroid.Charge
            };
        }
    }
}
