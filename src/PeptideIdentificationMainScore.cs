/*
 * Sums peptide scores into a protein score, using a cut-off that Initialize reads from the XML
 * descriptors. Initialize must run before scoring, since the scoring reads that cut-off.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Thermo.Magellan.BL.Data.ProcessingNodeScores;

namespace ProteomeDiscoverer.MSAmanda
{
    public class PeptideIdentificationMainScore : SummationScore
    {
        public override ProcessingNodeScoreInitValues[] InitParameters
        {
            get
            {
                return new ProcessingNodeScoreInitValues[] { ProcessingNodeScoreInitValues.XmlDescriptors };
            }
        }

        public override void Initialize(ListDictionary initParameters)
        {
            // Get the Xml descriptor dictionary
            Dictionary<string, string> outInitValues = (Dictionary<string, string>)initParameters[ProcessingNodeScoreInitValues.XmlDescriptors];
            String val;
            // A missing key or an unparsable value falls back to a cut-off of 0.
            if (!outInitValues.TryGetValue("PeptideCutOffScore", out val) || !Double.TryParse(val, out m_cutOffScore))
                m_cutOffScore = 0;
        }

        public override bool CalculateProteinScore(string proteinSequence, int proteinId, IList<PeptideDataForProteinScoring> peptides, out double proteinScore)
        {
            proteinScore = 0;

            bool result = peptides.Where(p => p.PeptideScore >= m_cutOffScore).Count() > 0;

            if (result)
            {

                // Once any peptide reaches the cut-off, all peptides count, and each spectrum adds
                // its best score: 50 and 80 on one spectrum plus 30 on another give 110.
                foreach (var scanGroup in peptides.GroupBy(p => p.SpectrumID))
                {
                    proteinScore += scanGroup.Max(p => p.PeptideScore);
                }

            }
            
            return result;
        }
    }
}
