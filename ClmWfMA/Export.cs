/*
 * Declares the export-side contract for workflow external data exchange: two events that carry
 * ExportEventArgs into a workflow instance, and methods that can be called back with a wait
 * signal, an anchor or exception text. ExportEventArgs addresses the workflow instance by Guid
 * through its base class and carries the named parameters for one event.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Microsoft.MetadirectoryServices;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using System.Diagnostics;


/*
 * This file defines all code that is required to interface the IMA with the workflow export entry workflow
 */
namespace ExtensibleWfMA
{
    [ExternalDataExchange]
    public interface IExportInterface
    {
        event EventHandler<ExportEventArgs> ExportEntry;
        event EventHandler<ExportEventArgs> EndExport;
        void SetWaitHandle();
        void SetAnchor(object anchorValue);
        void PassExceptionTextFromExportEntryWorkflow(string exceptionText);
    }





    /// <summary>
    /// Stays serializable because workflow external data exchange serializes event arguments when
    /// delivering them to an instance.
    /// </summary>
    [Serializable]
    public class ExportEventArgs : ExternalDataEventArgs
    {
        private const string MIIMA_EVENTLOG_SOURCE = "MIIServer WF";
        private const int EXPORT_EVENT_ARGS_EVENT_ID = 8045;

        private Dictionary<string, object> _parameters = null;

        public ExportEventArgs(Guid instanceId, Dictionary<string, object> parameters)
            : base(instanceId)
        {
            try
            {
                // Stores the caller's dictionary by reference, so later changes to it show through
                // parametersValue; null is stored as is.
                _parameters = parameters;
            }
            catch (ExtensibleExtensionException)
            {
                // Rethrows extension exceptions unchanged so they are not logged and wrapped
                // twice.
                throw;
            }
            catch (Exception ex)
            {
                logError(ex, "There was an error in ExportEventArgs.", EventLogEntryType.Error, EXPORT_EVENT_ARGS_EVENT_ID);
                // Wraps any other failure in ExtensibleExtensionException, so callers handle a
                // single exception type.
                throw new ExtensibleExtensionException(ex.Message + "\n" + ex.StackTrace);
            }
        }

        public Dictionary<string, object> parametersValue
        {
            get { return _parameters; }
        }

        /// <summary>
        /// Writes one event log entry under the fixed source, appending the exception type, message
        /// and stack trace.
        /// </summary>
        private static void logError(Exception ex, String message, EventLogEntryType eventLogEntryType, int eventID)
        {
            System.Diagnostics.EventLog.WriteEntry(MIIMA_EVENTLOG_SOURCE,
                message
                + "Type: " + ex.GetType().ToString() + "\n\n"
                + "Message: " + ex.Message + "\n\n"
                + "Stack Trace: " + ex.StackTrace,
                eventLogEntryType, eventID);
        }
    }
}
