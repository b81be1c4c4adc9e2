// Stand-in for the host program's processing side (Thermo.Magellan.BL.Processing and the namespaces
// beside it): the node base class, the interfaces between nodes, and the services a node reaches,
// all keeping their state in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.ProcessingNodeScores;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;

namespace Thermo.Magellan.BL.Processing
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeAttribute : Attribute
    {
        public ProcessingNodeAttribute(string guid)
        {
        }

        public string Category { get; set; }
        public string DisplayName { get; set; }
        public int MainVersion { get; set; }
        public int MinorVersion { get; set; }
        public string Description { get; set; }
        public bool Visible { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class LegalInformationAttribute : Attribute
    {
        public string LegalNotice { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class LicenseFeatureAttribute : Attribute
    {
        public string Feature { get; set; }
        public string Description { get; set; }
    }

    public abstract class ProcessingNode : IProcessingNode
    {
        public ProcessingServiceSet ProcessingServices { get; set; }
        public int WorkflowID { get; set; }
        public int ProcessingNodeNumber { get; set; }
        public int ProcessingNodeID { get; set; }

        /// <summary>Raised for each message the node shows the user.</summary>
        public event EventHandler<string> ProcessingMessageSent;

        /// <summary>Raised when the node says it has finished.</summary>
        public event EventHandler ProcessingFinished;

        public void SendProcessingMessage(string message) => ProcessingMessageSent?.Invoke(this, message);

        public void FireProcessingFinishedEvent() => ProcessingFinished?.Invoke(this, EventArgs.Empty);

        public abstract void SetParameters(IDictionary<string, ProcessingNodeParameter> parameters);
    }
}

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public interface IProcessingNode
    {
        int ProcessingNodeNumber { get; }
    }

    public interface ISpectrumSink
    {
        void OnSpectraSent(object sender, MassSpectrumCollection spectraSent);
        void OnAllSpectraSent(object sender, EventArgs eventArgs);
    }

    public interface IDisplayInfo
    {
    }

    public interface IPeptideAssignmentsSink
    {
        void OnPeptideAssignemtsSent(object sender, PeptideAssignmentsCollection assignments, bool isFinal);
        void OnDecoyPeptideAssignmentsSent(object sender, PeptideAssignmentsCollection assignments, bool isFinal);
        void OnAllPeptidesAssignmentsSent(object sender, EventArgs eventArgs);
    }

    public interface IPeptideAssignmentsSource
    {
        void AddPeptideAssignmentsSink(IPeptideAssignmentsSink sink);
    }

    public interface IPeptideIdentifier
    {
        Dictionary<string, ProcessingNodeScoreInfo> Scores { get; set; }
        FastaFile SelectedFastaFile { get; }
        ArrayList ObserverList { get; set; }
    }

    public interface IResultValidationSink
    {
        void OnAllPeptidesAssignmentsSent(object sender, EventArgs eventArgs);
    }

    public interface IResultValidationSource
    {
        void SetResultValidationSink(IResultValidationSink sink);
        bool HasIdentified(IFalseDiscoveryRatePeptideItem peptideItem);
    }

    public interface INodeCreatesParameterInstances
    {
        void CreateParameterInstances();
    }

    public class ServerConfiguration
    {
        public string ScratchDirectory { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "magellan-scratch");
    }

    public static class ProcessingServices
    {
        public static ServerConfiguration ServerConfigurationManager { get; } = new ServerConfiguration();
    }

    /// <summary>What the host hands a node: the node's workflow and the host's stores.</summary>
    public class ProcessingServiceSet
    {
        public ProcessingServiceSet(Workflow workflow)
        {
            WorkflowRepository = new WorkflowRepository(workflow);
        }

        public WorkflowRepository WorkflowRepository { get; }
        public CustomDataService CustomDataService { get; } = new CustomDataService();
        public SpectrumProcessingService SpectrumProcessingService { get; } = new SpectrumProcessingService();
        public PeptideHitService PeptideHitService { get; } = new PeptideHitService();
        public AminoAcidRepository AminoAcidRepository { get; } = new AminoAcidRepository();
    }

    public class ProcessingNodeInfo
    {
        public string DisplayName { get; set; }
        public int ProcessingNodeNumber { get; set; }
        /// <summary>The parameters as the workflow stores them, apart from the node's own instances.</summary>
        public Dictionary<string, ProcessingNodeParameter> Parameters { get; set; } = new Dictionary<string, ProcessingNodeParameter>();
    }

    public class WorkflowTree
    {
        public List<ProcessingNodeInfo> ProcessingNodes { get; } = new List<ProcessingNodeInfo>();

        public ProcessingNodeInfo GetNodeByProcessingNodeNumber(int processingNodeNumber) =>
            ProcessingNodes.Single(n => n.ProcessingNodeNumber == processingNodeNumber);
    }

    public class Workflow
    {
        public WorkflowTree WorkflowTree { get; } = new WorkflowTree();
    }

    public class WorkflowRepository
    {
        private readonly Workflow m_workflow;

        public WorkflowRepository(Workflow workflow)
        {
            m_workflow = workflow;
        }

        public Workflow GetWorkflow() => m_workflow;

        /// <summary>Writes the values of the given parameters into the ones the workflow stores for the node.</summary>
        public void UpdateProcessingNodeParameters(int workflowId, int processingNodeNumber, int processingNodeId, Dictionary<string, ProcessingNodeParameter> parameters, bool isHidden)
        {
            var stored = m_workflow.WorkflowTree.GetNodeByProcessingNodeNumber(processingNodeNumber).Parameters;
            foreach (var parameter in parameters)
                stored[parameter.Key].ValueFromXml(parameter.Value.ValueToString());
        }
    }

    public class CustomDataService
    {
        public List<CustomDataField> Fields { get; } = new List<CustomDataField>();

        public CustomDataField GetOrCreateCustomDataField(int workflowId, Guid guid, string name, int processingNodeNumber, int ownerNodeNumber,
            CustomDataTarget target, CustomDataType dataType, CustomDataAccessMode accessMode, DataVisibility visibility,
            GroupVisibility groupVisibility, string category, PlotType plotType, string formatString, int version)
        {
            CustomDataField field = Fields.FirstOrDefault(f => f.Guid == guid);
            if (field == null)
            {
                field = new CustomDataField { Guid = guid, Name = name, Target = target, FormatString = formatString };
                Fields.Add(field);
            }
            return field;
        }

        public void WriteInt32(CustomDataField field, Dictionary<int, int> values)
        {
            foreach (var value in values)
                field.Values[value.Key] = value.Value;
        }

        public void WriteDouble(CustomDataField field, Dictionary<int, double> values)
        {
            foreach (var value in values)
                field.Values[value.Key] = value.Value;
        }
    }

    public class SpectrumProcessingService
    {
        private int m_lastSpectrumId;

        /// <summary>The spectra the host keeps, by spectrum ID.</summary>
        public Dictionary<int, MassSpectrum> Spectra { get; } = new Dictionary<int, MassSpectrum>();

        public MassSpectrum CloneSpectrum(ProcessingNode node, MassSpectrum spectrum)
        {
            m_lastSpectrumId = Math.Max(m_lastSpectrumId, Spectra.Keys.DefaultIfEmpty(0).Max()) + 1;
            return spectrum.Clone(m_lastSpectrumId);
        }

        public void PersistSpectra(ProcessingNode node, MassSpectrumCollection spectra, bool persistPeaks, bool persistPrecursor)
        {
            foreach (MassSpectrum spectrum in spectra)
                Spectra[spectrum.Header.SpectrumID] = spectrum;
        }
    }

    public class PeptideHitService
    {
        private int m_lastPeptideId;

        public PeptideHit CreatePeptideHit(string sequence, short numberOfIons, int matchedIons, short missedCleavages, int searchEngineRank) =>
            new PeptideHit { PeptideID = ++m_lastPeptideId, Sequence = sequence, SearchEngineRank = searchEngineRank };
    }
}

namespace Thermo.Magellan.DataLayer.DataAccess
{
    public class ProcessingNodesSpectraData
    {
        /// <summary>The host's node-spectrum connections: workflow ID, node number, spectrum ID.</summary>
        public static List<(int WorkflowId, int ProcessingNodeNumber, int SpectrumId)> Connections { get; } = new List<(int, int, int)>();

        public void InsertNodeSpectrumConnections(int workflowId, int processingNodeNumber, MassSpectrumCollection spectra)
        {
            lock (Connections)
            {
                foreach (MassSpectrum spectrum in spectra)
                    Connections.Add((workflowId, processingNodeNumber, spectrum.Header.SpectrumID));
            }
        }
    }
}

namespace Thermo.Magellan.Utilities
{
    public static class ArgumentHelper
    {
        public static void AssertNotNull(object argument, string name)
        {
            if (argument == null)
                throw new ArgumentNullException(name);
        }
    }
}
