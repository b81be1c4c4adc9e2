using System;
using System.Collections.Generic;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.BL.Data;
using log4net;
using System.Linq;

namespace ProteomeDiscoverer.MSAmanda
{
    /// <summary>
    /// Filters out peptides below a certain Amanda score.
    /// </summary>
    [Serializable]
    [ApplicationExtension("PeptideFilter", "2E11B02A-C70E-400B-A5BC-9CF813CB5239", MajorVersion = 1, MinorVersion = 5)]
    [ResultFilterInfo("2E11B02A-C70E-400B-A5BC-9CF813CB5239",
        FriendlyName = "Amanda Score",
        FilterVersion = 5,
        Description = "Filters peptides identified by PeptideIdentificationNode with a certain peptide score below a certain threshold.",
        ApplyableNodes = "AmandaPeptideIdentifier")]
    public class AmandaScoreFilter : PeptideItemFilter
    {
        #region Parameters

        /// <summary>
        /// The score threshold value.
        /// </summary>
        [ParameterInfo(Category = "Filter Settings",
                DisplayName = "Score threshold",
                Description = "Peptides with a score worse than the specified value are filtered out.",
                DefaultValue = "100.0",
                MinimumValue = "0.0",
                MaximumValue = "1000.0",
                FirstValueBoxWidthHint = 160,
                LabelWidthHint = 90,
                Position = 2)]
        public DoubleParameter ScoreThreshold;

        #endregion

        /// <summary>
        /// Declared but not read or written anywhere in this class.
        /// </summary>
        private Dictionary<String, ProcessingNodeScoreDescriptor> myScoreNames = new Dictionary<string, ProcessingNodeScoreDescriptor>();

        /// <summary>
        /// Calls the base class constructor to read the parameters from <paramref name="parameters"/>
        /// and then sets the range of the score threshold.
        /// </summary>
        /// <param name="parameters">Dictionary with parameters.</param>
        public AmandaScoreFilter(Dictionary<string, ProcessingNodeParameter> parameters)
            : base(parameters)
        {
            // Applied after the base constructor has filled the parameters, so this range
            // overrides whatever range the base class set.
            ScoreThreshold.MaxValue = 1000d;
            ScoreThreshold.MinValue = 0d;
        }

        #region Filter Method overrides

        /// <summary>
        /// Determines whether the peptideItem passes the filter or not.
        /// </summary>
        /// <param name="peptideItem">The peptideItem that needs to meet the condition defined by this filter.</param>
        /// <returns>true when the condition is met or if the peptideItem does not have the property that this filter is based upon.</returns>
        public override bool IsPassingFilter(PeptideItem peptideItem)
        {
            double score;
            // The score is looked up by this fixed GUID; a peptide scored under any other score
            // type falls through to the pass branch.
            if (peptideItem.GetScore(Guid.Parse("d1f11339-8c43-4a50-a8b9-ec86abe3f03c"), out score))
            {
                // If the peptide has the score type, return the result of the comparison
                
                return score.CompareTo(this.ScoreThreshold.Value) >= 0;
            }
            // In the case of a peptide that does not have the property, we return true, so that this filter doesn't cause the removal of peptide.
            return true;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Deserialize the parameters, fill them into the parameters member variables.
        /// </summary>
        /// <param name="parameters">Parameter values to be set.</param>
        public override void SetParameters(Dictionary<string, ProcessingNodeParameter> parameters)
        {
            // Throws if the dictionary has no "ScoreThreshold" entry, and the cast fails if that
            // entry is not a DoubleParameter.
            ScoreThreshold = (DoubleParameter)parameters["ScoreThreshold"];
        }
        /// <summary>
        /// Read the Xml parameters into the corresponding <see cref="ProcessingNodeParameter"/>.
        /// </summary>
        /// <param name="filterInfo">Original filter settings.</param>
        /// <param name="parameters">Filter parameters dictionary.</param>
        /// <returns>Returns the result of the read method <see cref="ResultFilterLoadError"/>.</returns>
        [FilterLoader]
        public static ResultFilterLoadError ReadParameters(FilterInfoSetXmlFilterInfo filterInfo, ResultFilterBase.FillScoreDescriptorSelectionParameterDelegate fillScoreDescriptorSelectionParameter, out Dictionary<string, ProcessingNodeParameter> parameters)
        {
            parameters = new Dictionary<string, ProcessingNodeParameter>();
            // Any parameter name other than "ScoreThreshold" aborts the whole load with Failed, so
            // no partial dictionary is ever returned as OK.
            foreach (FilterInfoSetXmlFilterInfoParameter parameter in filterInfo.Parameter)
            {
                ProcessingNodeParameter pnp = null;
                switch (parameter.ParameterName)
                {
                    case "ScoreThreshold":
                        // The default of 100 and the 0 to 1000 range repeat the ParameterInfo
                        // attribute; change both together.
                        pnp = new DoubleParameter(100, new RangeValidator("0.0", "1000.0"));
                        break;
                    default:
                        ResultFilterBase.m_log.Error(string.Format("Parameter {0} is not available for filter AmandaScoreFilter", parameter.ParameterName));
                        return ResultFilterLoadError.Failed;
                }
                pnp.Name = parameter.ParameterName;
                pnp.DisplayName = parameter.ParameterDisplayName;
                try
                {
                    // A stored value outside 0 to 1000 makes this throw, which is caught below.
                    pnp.ValueFromXml(parameter.ParameterValue);
                }
                catch (ArgumentOutOfRangeException ae)
                {
                    ResultFilterBase.m_log.Error(ae.Message);
                    // Only a score selection parameter maps to the outdated-setting result;
                    // ScoreThreshold is a DoubleParameter, so a bad threshold always yields
                    // Failed.
                    if (pnp is SelectionParameter<ProcessingNodeScoreDescriptor>)
                        return ResultFilterLoadError.NotLoadedBecauseOutdatedSetting;
                    else
                        return ResultFilterLoadError.Failed;
                }
                // Add throws if the XML lists the same parameter name twice.
                parameters.Add(parameter.ParameterName, pnp);
            }
            return ResultFilterLoadError.OK;
        }

        /// <summary>
        /// Update the Xml parameters. No update is needed, so the parameters are left as they are.
        /// </summary>
        /// <param name="parameters">Parameters dictionary that is to be updated (if needed).</param>
        /// <param name="filterInfo">Original settings that belong to the parameters. This is the same dictionary object as given to ReadParameters(..).</param>
        /// <returns>Returns the result of the update method <see cref="ResultFilterLoadError"/>.</returns>
        [FilterUpdater]
        public static ResultFilterLoadError UpdateParameters(ref Dictionary<string, ProcessingNodeParameter> parameters, FilterInfoSetXmlFilterInfo filterInfo, ResultFilterBase.FillScoreDescriptorSelectionParameterDelegate fillScoreDescriptorSelectionParameter)
        {
            return ResultFilterLoadError.OK;
        }

        #endregion
    }
}
