using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.MetadirectoryServices;
using System.Diagnostics;
using System.Workflow.Activities;
using System.Workflow.Runtime;

namespace ExtensibleWfMA
{
    /// <summary>
    /// Hosts Windows Workflow runs for a file-based import and a call-based export. All of its
    /// state is static and shared by every instance. A single AutoResetEvent passes control between
    /// the host thread and the running workflow. An export runs as BeginExport, then one
    /// ExportEntry per entry, then EndExport, and each call talks to the one workflow instance that
    /// BeginExport started.
    /// </summary>
    public class MACallExport : IMAExtensibleFileImport, IMAExtensibleCallExport
    {
        /// <summary>
        /// Starts unsignaled, and each WaitOne consumes one Set. The Sets come from the three
        /// runtime handlers and from SetWaitHandle, which the workflow reaches through
        /// ExportInterface. A Set made while nobody waits stays latched until the next WaitOne,
        /// which then returns at once.
        /// </summary>
        private static AutoResetEvent waitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Written by ImportInterface.SetCustomData while the import workflow runs, and copied back
        /// into the caller's customData only when it is non-null.
        /// </summary>
        public static string customDataValue = null;

        /// <summary>
        /// Set by the runtime event handlers and cleared when a run begins (GenerateImportFile,
        /// BeginExport). Once a workflow has failed, every later method of that run rethrows that
        /// exception after its own work is done.
        /// </summary>
        private static Exception workflowException = null;
        /// <summary>
        /// Unlike the import runtime, which is disposed at the end of GenerateImportFile, this one
        /// lives from BeginExport until EndExport stops it.
        /// </summary>
        private static WorkflowRuntime exportWorkflowRuntime = null;
        /// <summary>
        /// Its InstanceId is the address that the ExportEntry and EndExport events carry, so the
        /// workflow started in BeginExport must be the one still running.
        /// </summary>
        private static WorkflowInstance workflowInstance = null;
        /// <summary>
        /// The instance registered with the data exchange service; events raised on it reach the
        /// workflow.
        /// </summary>
        private static ExportInterface exportInterface = null;
        /// <summary>
        /// Kept from BeginExport so that ExportEntry can look up the schema attributes and anchor
        /// attributes of each entry's object type.
        /// </summary>
        private static Microsoft.MetadirectoryServices.TypeDescriptionCollection typeDescriptionCollection = null;
        /// <summary>
        /// Filled by ExportInterface.SetAnchor while the workflow handles an entry, and reset at
        /// the start of every ExportEntry.
        /// </summary>
        public static object anchorValue = null;
        /// <summary>
        /// Filled by ExportInterface.PassExceptionTextFromExportEntryWorkflow; any non-empty text
        /// makes ExportEntry fail with that text.
        /// </summary>
        public static string exceptionTextFromExportEntryWorkflow = null;
        public MACallExport()
        {
        }

        #region IMAExtensibleFileImport Members
        /// <summary>
        /// Runs synchronously: it builds a runtime, starts the import workflow, blocks until a
        /// signal arrives, then stops and disposes the runtime. A new custom data value set by the
        /// workflow is returned through the ref parameter.
        /// </summary>
        public void GenerateImportFile(string filename, string connectTo, string user, string password, ConfigParameterCollection configParameters, bool fullImport, TypeDescriptionCollection types, ref string customData)
        {
            workflowException = null;
            // Cleared so that a value left over from an earlier run is not written back into
            // customData.
            customDataValue = null;
            try
            {
                using (WorkflowRuntime workflowRuntime = new WorkflowRuntime())
                {
                    // The data exchange service must be added to the runtime before
                    // ImportInterface is added to it; workflow activities then reach
                    // ImportInterface, for example to call SetCustomData.
                    ExternalDataExchangeService dataExchangeService = new ExternalDataExchangeService();
                    workflowRuntime.AddService(dataExchangeService);

                    ImportInterface importInterface = new ImportInterface();
                    dataExchangeService.AddService(importInterface);

                    // Every handler ends by setting waitHandle, which releases the WaitOne below.
                    // The terminated and unhandled-exception handlers also record the exception.
                    workflowRuntime.WorkflowCompleted += OnWorkflowCompleted;
                    workflowRuntime.WorkflowTerminated += OnWorkflowTerminated;
                    workflowRuntime.ServicesExceptionNotHandled += OnExceptionNotHandled;
                    workflowRuntime.StartRuntime();

                    Assembly workflowAssembly = null;
                    // Both config parameters are optional. Without them the assembly loaded is
                    // "ClmWfMA" and the type is "ExtensibleWfMA.ImportWF".
                    if (configParameterIsPresent(configParameters, "WorkflowAssembly"))
                    {
                        workflowAssembly = System.Reflection.Assembly.Load(configParameters["WorkflowAssembly"].Value);
                    }
                    else
                    {
                        workflowAssembly = System.Reflection.Assembly.Load("ClmWfMA");
                    }

                    Type workflowType = null;
                    if (configParameterIsPresent(configParameters, "ImportWorkflowType"))
                    {
                        // Assembly.GetType(string) returns null when the assembly has no type with
                        // that full name.
                        workflowType = workflowAssembly.GetType(configParameters["ImportWorkflowType"].Value);
                    }
                    else
                    {
                        workflowType = workflowAssembly.GetType("ExtensibleWfMA.ImportWF");
                    }

                    // CreateWorkflow assigns each key to the workflow's public property of the
                    // same name, so a key here and a property on the workflow type must be renamed
                    // together.
                    Dictionary<string, object> workflowParameters = new Dictionary<string, object>();
                    workflowParameters.Add("filenameValue", filename);
                    workflowParameters.Add("connectToValue", connectTo);
                    workflowParameters.Add("userValue", user);
                    workflowParameters.Add("passwordValue", password);
                    workflowParameters.Add("configParametersValue", configParameters);
                    workflowParameters.Add("fullImportValue", fullImport);
                    workflowParameters.Add("typesValue", types);
                    // Passes in the value from the previous run; a new value comes back only
                    // through SetCustomData.
                    workflowParameters.Add("customDataValue", customData);
                    workflowParameters.Add("maFolderValue", MAUtils.MAFolder);

                    workflowInstance = workflowRuntime.CreateWorkflow(workflowType, workflowParameters);
                    workflowInstance.Start();

                    // No timeout is given, so this call returns only once the workflow completes,
                    // terminates, hits a service exception or calls SetWaitHandle.
                    waitHandle.WaitOne();
                    workflowRuntime.StopRuntime();
                }
                // A null here means the workflow never set a value, or set null, and the caller's
                // customData stays as it was passed in.
                if (customDataValue != null)
                {
                    customData = customDataValue;
                }
            }
            // Necessary beacuse ExtensibleExtensionException will get wrapped in a FileExecutionException instead of being rethrown.
            catch (ExtensibleExtensionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure goes to the event log under ID 8050 and is rethrown as an
                // ExtensibleExtensionException whose text is the message followed by the stack
                // trace. Each method uses its own event ID, from 8050 to 8059.
                logError(ex, "There was an error in GenerateImportFile.", EventLogEntryType.Error, 8050);
                throw new ExtensibleExtensionException(ex.Message + "\n" + ex.StackTrace);
            }
            // Checked outside the try, so a workflow failure recorded by a handler is rethrown
            // unchanged rather than logged and wrapped by the catch above.
            if (workflowException != null)
            {
                throw workflowException;
            }
        }
        #endregion

        #region IMAExtensibleCallExport Members
        /// <summary>
        /// Leaves the runtime and workflow running in static fields, because ExportEntry and
        /// EndExport talk to the same instance. It returns once the workflow signals the first
        /// time.
        /// </summary>
        public void BeginExport(string connectTo, string user, string password, ConfigParameterCollection configParameters, TypeDescriptionCollection types)
        {
            workflowException = null;
            try
            {
                // Stored before anything else so that ExportEntry has the schema even if a later
                // step here fails.
                typeDescriptionCollection = types;
                exportWorkflowRuntime = new WorkflowRuntime();
                ExternalDataExchangeService dataExchangeService = new ExternalDataExchangeService();
                exportWorkflowRuntime.AddService(dataExchangeService);

                exportInterface = new ExportInterface();
                dataExchangeService.AddService(exportInterface);

                exportWorkflowRuntime.WorkflowCompleted += OnWorkflowCompleted;
                exportWorkflowRuntime.WorkflowTerminated += OnWorkflowTerminated;
                exportWorkflowRuntime.ServicesExceptionNotHandled += OnExceptionNotHandled;
                exportWorkflowRuntime.StartRuntime();

                Assembly workflowAssembly = null;
                if (configParameterIsPresent(configParameters, "WorkflowAssembly"))
                {
                    workflowAssembly = System.Reflection.Assembly.Load(configParameters["WorkflowAssembly"].Value);
                }
                else
                {
                    workflowAssembly = System.Reflection.Assembly.Load("ClmWfMA");
                }
                
                Type workflowType = null;
                if (configParameterIsPresent(configParameters, "ExportWorkflowType"))
                {
                    workflowType = workflowAssembly.GetType(configParameters["ExportWorkflowType"].Value);
                }
                else
                {
                    workflowType = workflowAssembly.GetType("ExtensibleWfMA.ExportWF");
                }

                Dictionary<string, object> workflowParameters = new Dictionary<string, object>();
                workflowParameters.Add("connectToValue", connectTo);
                workflowParameters.Add("userValue", user);
                workflowParameters.Add("passwordValue", password);
                workflowParameters.Add("configParametersValue", configParameters);
                workflowParameters.Add("typesValue", types);
                workflowParameters.Add("maFolderValue", MAUtils.MAFolder);

                workflowInstance = exportWorkflowRuntime.CreateWorkflow(workflowType, workflowParameters);
                workflowInstance.Start();
                 
               
                // Released by the workflow calling SetWaitHandle once it is ready for entries, or
                // by a handler if the workflow ends or fails first.
                waitHandle.WaitOne();
            }
            // Necessary beacuse ExtensibleExtensionException will get wrapped in a FileExecutionException instead of being rethrown.
            catch (ExtensibleExtensionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The runtime started above is stopped again, as it is in EndExport.
                if ((exportWorkflowRuntime != null) && exportWorkflowRuntime.IsStarted)
                {
                    exportWorkflowRuntime.StopRuntime();
                }
                logError(ex, "There was an error in BeginExport.", EventLogEntryType.Error, 8051);
                throw new ExtensibleExtensionException(ex.Message + "\n" + ex.StackTrace);
            }
            if (workflowException != null)
            {
                throw workflowException;
            }
        }

        /// <summary>
        /// Flattens the connector space entry into a dictionary, raises ExportEntry to the workflow
        /// and waits for it. It then either fails with text the workflow passed back or writes an
        /// anchor value the workflow set.
        /// </summary>
        public void ExportEntry(ModificationType modificationType, string[] changedAttributes, CSEntry csentry)
        {
            // Both results are reset before each entry so that values from the previous entry
            // cannot be applied to this one.
            anchorValue = null;
            exceptionTextFromExportEntryWorkflow = null;
            try
            {
                Dictionary<string, object> transferParms = new Dictionary<string, object>();
                transferParms.Add("modificationTypeValue", modificationType);
                transferParms.Add("changedAttributesValue", changedAttributes);
                AttributeDescriptionCollection attributeDescriptionCollection = typeDescriptionCollection[csentry.ObjectType].Attributes;

                // Schema attribute names share this dictionary with the fixed keys DN, ObjectType
                // and RDN, and Dictionary.Add throws ArgumentException on a duplicate key.
                Dictionary<string, object> csEntryDictionary = new Dictionary<string, object>();
                csEntryDictionary.Add("DN", csentry.DN.ToString());
                csEntryDictionary.Add("ObjectType", csentry.ObjectType);
                csEntryDictionary.Add("RDN", csentry.RDN);

                // Each schema attribute of the object type gets a key. An absent attribute gets
                // null, a single value gets a typed scalar, and a multivalued attribute gets a
                // List<object>.
                foreach(AttributeDescription ad in attributeDescriptionCollection)
                {
                    if(csentry[ad.Name].IsPresent)
                    {
                        if (ad.IsMultiValued)
                        {
                            List<object> attrValList = new List<object>();
                            foreach (Value attrVal in csentry[ad.Name].Values)
                            {
                                // Converts by each value's own DataType; reference values become
                                // their DN text. A value of any other type is skipped. For
                                // example, string values "a" and "b" become a list holding "a" and
                                // "b".
                                switch (attrVal.DataType)
                                {
                                    case AttributeType.String:
                                        attrValList.Add(attrVal.ToString());
                                        break;
                                    case AttributeType.Binary:
                                        attrValList.Add(attrVal.ToBinary());
                                        break;
                                    case AttributeType.Boolean:
                                        attrValList.Add(attrVal.ToBoolean());
                                        break;
                                    case AttributeType.Integer:
                                        attrValList.Add(attrVal.ToInteger());
                                        break;
                                    case AttributeType.Reference:
                                        attrValList.Add(attrVal.ToString());
                                        break;
                                }
                            }
                            csEntryDictionary.Add(ad.Name, attrValList);
                        }
                        else
                        {
                            // Converts by the schema's DataType. A type with no case here adds no
                            // key at all, so the dictionary lacks that attribute instead of
                            // holding null for it.
                            switch (ad.DataType)
                            {
                                case AttributeType.String:
                                    csEntryDictionary.Add(ad.Name, csentry[ad.Name].Value);
                                    break;
                                case AttributeType.Binary:
                                    csEntryDictionary.Add(ad.Name, csentry[ad.Name].BinaryValue);
                                    break;
                                case AttributeType.Boolean:
                                    csEntryDictionary.Add(ad.Name, csentry[ad.Name].BooleanValue);
                                    break;
                                case AttributeType.Integer:
                                    csEntryDictionary.Add(ad.Name, csentry[ad.Name].IntegerValue);
                                    break;
                                case AttributeType.Reference:
                                    csEntryDictionary.Add(ad.Name, csentry[ad.Name].ReferenceValue.ToString());
                                    break;
                            }
                        }
                    }
                    else
                    {
                        csEntryDictionary.Add(ad.Name, null);
                    }
                }
                transferParms.Add("dictionaryCSEntryValue", csEntryDictionary);
                // The instance id routes the event through the data exchange service to the
                // workflow started in BeginExport.
                exportInterface.RaiseExportEntryEvent(workflowInstance.InstanceId, transferParms);
                // The workflow must call SetAnchor or PassExceptionTextFromExportEntryWorkflow
                // before SetWaitHandle, because both fields are read as soon as this wait returns.
                waitHandle.WaitOne();
                // An empty string counts the same as null and does not fail the entry.
                if (!String.IsNullOrEmpty(exceptionTextFromExportEntryWorkflow))
                {
                    throw new ExtensibleExtensionException(exceptionTextFromExportEntryWorkflow);
                }
                if (anchorValue != null)
                {
                    // An anchor is written only when the object type has exactly one anchor
                    // attribute. With zero or more than one, the exception below is wrapped by the
                    // generic catch.
                    if (typeDescriptionCollection[csentry.ObjectType].AnchorAttributes.Count == 1)
                    {
                        foreach (AttributeDescription ad in typeDescriptionCollection[csentry.ObjectType].AnchorAttributes)
                        {
                            // Boolean and reference anchors match no case and are not written. An
                            // integer anchor goes through its string form: an int 42 becomes "42"
                            // and then 42L, while a non-numeric value throws FormatException. A
                            // binary anchor must be a byte[].
                            switch (ad.DataType)
                            {
                                case AttributeType.String:
                                    csentry[ad.Name].Value = anchorValue.ToString();
                                    break;
                                case AttributeType.Binary:
                                    csentry[ad.Name].BinaryValue = (byte[])anchorValue;
                                    break;
                                case AttributeType.Integer:
                                    csentry[ad.Name].IntegerValue = Convert.ToInt64(anchorValue.ToString());
                                    break;
                            }
                        }
                    }
                    else
                    {
                        throw new Exception("The WF MA does not support setting the anchor on export for an Object Type that has an anchor comprised of more then one attribute or anchor not set.");
                    }
                }
            }
            // Necessary beacuse ExtensibleExtensionException will get wrapped in a FileExecutionException instead of being rethrown.
            catch (ExtensibleExtensionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logError(ex, "There was an error in ExportEntry.", EventLogEntryType.Error, 8052);
                throw new ExtensibleExtensionException(ex.Message + "\n" + ex.StackTrace);
            }
            // As in the other methods, a failure recorded by a runtime handler is rethrown
            // unwrapped after the entry's own work is done.
            if (workflowException != null)
            {
                throw workflowException;
            }
        }

        /// <summary>
        /// Tells the workflow that the export is over, waits for it to signal, normally through
        /// completion, and then stops the runtime. When BeginExport never created exportInterface,
        /// nothing is done.
        /// </summary>
        public void EndExport()
        {
            try
            {
                if ((exportInterface != null) && (waitHandle != null))
                {
                    exportInterface.RaiseEndExportEvent(workflowInstance.InstanceId, new Dictionary<string, object>());
                    waitHandle.WaitOne();
                    // The catch in BeginExport may already have stopped this runtime.
                    if (exportWorkflowRuntime.IsStarted)
                    {
                        exportWorkflowRuntime.StopRuntime();
                    }
                }
            }
            // Necessary beacuse ExtensibleExtensionException will get wrapped in a FileExecutionException instead of being rethrown.
            catch (ExtensibleExtensionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logError(ex, "There was an error in EndExport.", EventLogEntryType.Error, 8053);
                throw new ExtensibleExtensionException(ex.Message + "\n" + ex.StackTrace);
            }
            if (workflowException != null)
            {
                throw workflowException;
            }
        }
        #endregion

        /// <summary>
        /// Only releases the waiting host thread. workflowException is left as the start of the run
        /// set it, so a completed run raises nothing.
        /// </summary>
        private static void OnWorkflowCompleted(object sender, WorkflowCompletedEventArgs e)
        {
            try
            {
                waitHandle.Set();
            }
            catch (Exception ex)
            {
                logError(ex, "There was an error in OnWorkflowCompleted.", EventLogEntryType.Error, 8054);
                throw new ExtensibleExtensionException(ex.Message + "\n" + ex.StackTrace);
            }
        }
        private static void OnExceptionNotHandled(object sender, ServicesExceptionNotHandledEventArgs e)
        {
            // The exception is stored before the Set so that the host thread sees it as soon as
            // its WaitOne returns.
            workflowException = e.Exception;
            try
            {
                waitHandle.Set();
            }
            catch (Exception ex)
            {
                logError(ex, "There was an error in OnExceptionNotHandled.", EventLogEntryType.Error, 8055);
                throw new ExtensibleExtensionException(ex.Message + "\n" + ex.StackTrace);
            }
        }
        private static void OnWorkflowTerminated(object sender, WorkflowTerminatedEventArgs e)
        {
            // As for unhandled service exceptions: the termination exception is recorded first and
            // the waiting thread is released afterwards.
            workflowException = e.Exception;
            try
            {
                waitHandle.Set();
            }
            catch (Exception ex)
            {
                logError(ex, "There was an error in OnWorkflowTerminated.", EventLogEntryType.Error, 8056);
                throw new ExtensibleExtensionException(ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// The workflow reaches this through ExportInterface.SetWaitHandle to hand control back to
        /// the host after BeginExport, after each entry and at the end.
        /// </summary>
        public static void SetWaitHandle()
        {
            try
            {
                waitHandle.Set();
            }
            catch (Exception ex)
            {
                logError(ex, "There was an error in SetWaitHandle.", EventLogEntryType.Error, 8057);
                throw new ExtensibleExtensionException(ex.Message + "\n" + ex.StackTrace);
            }
        }

        // Check to see if a given ConfigParameter Name is present.
        private static bool configParameterIsPresent(ConfigParameterCollection configParameters, string configParameterName)
        {
            try
            {
                // Presence is detected by reading the value, since the indexer throws
                // NoSuchParameterException for a missing name. Any other exception propagates to
                // the caller.
                string parameterValue = configParameters[configParameterName].Value;
                return true;
            }
            catch (NoSuchParameterException)
            {
                return false;
            }
        }

        private static void logError(Exception ex, string message, EventLogEntryType eventLogEntryType, int eventID)
        {
            // Writes to the "MIIServer WF" event source. The message runs straight into "Type: "
            // with no separator.
            EventLog.WriteEntry("MIIServer WF", message + "Type: " + ex.GetType().ToString() + "\n\nMessage: " + ex.Message + "\n\nStack Trace: " + ex.StackTrace, eventLogEntryType, eventID);
        }
    }

    /// <summary>
    /// The object shared between the host and the export workflow. The host raises ExportEntry and
    /// EndExport on it, and the workflow calls back SetAnchor,
    /// PassExceptionTextFromExportEntryWorkflow and SetWaitHandle, which write MACallExport's
    /// static fields.
    /// </summary>
    public class ExportInterface : IExportInterface
    {
        public event EventHandler<ExportEventArgs> ExportEntry;
        public event EventHandler<ExportEventArgs> EndExport;

        public void RaiseExportEntryEvent(Guid instanceId, Dictionary<string, object> parameters)
        {
            try
            {
                // With no subscriber the event is silently not raised, and the caller's following
                // WaitOne then waits for some other signal.
                if (ExportEntry != null)
                {
                    // The sender is null; the ExportEventArgs carry the instance id and the
                    // parameter dictionary to the workflow.
                    ExportEntry(null, new ExportEventArgs(instanceId, parameters));
                }
            }
            // Necessary beacuse ExtensibleExtensionException will get wrapped in a FileExecutionException instead of being rethrown.
            catch (ExtensibleExtensionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logError(ex, "There was an error in RaiseExportEntryEvent.", EventLogEntryType.Error, 8058);
                throw new ExtensibleExtensionException(ex.Message + "\n" + ex.StackTrace);
            }
        }
        public void RaiseEndExportEvent(Guid instanceId, Dictionary<string, object> parameters)
        {
            try
            {
                if (EndExport != null)
                {
                    EndExport(null, new ExportEventArgs(instanceId, parameters));
                }
            }
            // Necessary beacuse ExtensibleExtensionException will get wrapped in a FileExecutionException instead of being rethrown.
            catch (ExtensibleExtensionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logError(ex, "There was an error in RaiseEndExportEvent.", EventLogEntryType.Error, 8059);
                throw new ExtensibleExtensionException(ex.Message + "\n" + ex.StackTrace);
            }
        }

        public void SetWaitHandle()
        {
            MACallExport.SetWaitHandle();
        }

        public void SetAnchor(object anchorValue) // This method may be useful when creating an object.
        {
            // The value set here is applied by ExportEntry to the single anchor attribute after
            // its wait returns.
            MACallExport.anchorValue = anchorValue;
        }

        public void PassExceptionTextFromExportEntryWorkflow(string exceptionText)
        {
            // ExportEntry throws an ExtensibleExtensionException with this exact text when it is
            // non-empty.
            MACallExport.exceptionTextFromExportEntryWorkflow = exceptionText;
        }

        private static void logError(Exception ex, string message, EventLogEntryType eventLogEntryType, int eventID)
        {
            EventLog.WriteEntry("MIIServer WF", message + "Type: " + ex.GetType().ToString() + "\n\nMessage: " + ex.Message + "\n\nStack Trace: " + ex.StackTrace, eventLogEntryType, eventID);
        }
    }

    // Implementation of interface used for communication between host and workflows

    public class ImportInterface : IImportInterface
    {
        public void SetCustomData(string customData)
        {
            // GenerateImportFile copies this into its ref customData after the runtime stops, but
            // only when the value is non-null.
            MACallExport.customDataValue = customData;
        }
    }
}
