using System;
using System.Workflow.Activities;


/*
 * This file defines all code that is required to interface the IMA with the workflow import entry workflow
 */

namespace ExtensibleWfMA
{
    /// <summary>
    /// Workflows call this contract to send data back to the connector during import.
    /// </summary>
    [ExternalDataExchange]
    public interface IImportInterface
    {
        void SetCustomData(String customData);
    }

    [Serializable]
    public class ImportEventArgs : ExternalDataEventArgs
    {
        /// <summary>
        /// Carries only the workflow instance id.
        /// </summary>
        public ImportEventArgs(Guid instanceId) : base(instanceId)
        {
        }
    }  
}
