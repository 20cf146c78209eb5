/*
 * Implements the export side of the management agent as a workflow that stays open across a whole
 * export run. Execute connects to the remote ClmMaProxy, subscribes to the export interface's
 * ExportEntry and EndExport events and returns Executing, so the workflow keeps waiting for
 * events. Each ExportEntry event checks that the entry is an added Request. It then reflects on
 * ClmMaProxy to call the Initiate method that matches the entry's req_type, filling the parameters
 * from the entry's attributes, and sets the returned uuid as the anchor. EndExport closes the
 * activity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using Microsoft.Clm.Common.Requests;
using Microsoft.MetadirectoryServices;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;

namespace ExtensibleWfMA
{
    /// <summary>
    /// The default export workflow. It stays running from BeginExport to EndExport; each added
    /// Request entry initiates the request that req_type names through ClmMaProxy, and the new
    /// request's uuid becomes the entry's anchor.
    /// </summary>
    public class ExportWF : SequentialWorkflowActivity
    {
        public string connectToValue { get; set; }
        public string userValue { get; set; }
        public string passwordValue { get; set; }
        public ConfigParameterCollection configParametersValue { get; set; }
        public TypeDescriptionCollection typesValue { get; set; }
        public string maFolderValue { get; set; }

        /// <summary>
        /// The remote proxy from Execute. Initiate invokes its methods and AccountGuid calls it, so
        /// neither can run before Execute.
        /// </summary>
        private ClmMaProxy proxy;
        private IExportInterface exportInterface;
        /// <summary>
        /// Kept from Execute because OnEndExport has no context of its own and must close this
        /// activity.
        /// </summary>
        private ActivityExecutionContext context;

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            proxy = ImportWF.Connect(connectToValue);
            context = executionContext;
            exportInterface = executionContext.GetService<IExportInterface>();
            // Both handlers are attached before SetWaitHandle releases the caller, so no entry can
            // arrive before they are in place.
            exportInterface.ExportEntry += OnExportEntry;
            exportInterface.EndExport += OnEndExport;
            // Releases BeginExport: the workflow is ready for entries.
            exportInterface.SetWaitHandle();
            // Executing, not Closed, leaves the workflow alive until OnEndExport calls
            // CloseActivity.
            return ActivityExecutionStatus.Executing;
        }

        /// <summary>
        /// Failures are not thrown out of the handler. Their message goes to the export interface
        /// as text, and SetWaitHandle always runs afterwards, so the caller waiting on this entry
        /// is released whether the export succeeded or failed.
        /// </summary>
        private void OnExportEntry(object sender, ExportEventArgs e)
        {
            try
            {
                Dictionary<string, object> entry = (Dictionary<string, object>)e.parametersValue["dictionaryCSEntryValue"];
                // A missing key in the entry, here or in Argument, throws KeyNotFoundException,
                // which the general catch below reports.
                if ((ModificationType)e.parametersValue["modificationTypeValue"] != ModificationType.Add || (string)entry["ObjectType"] != "Request")
                {
                    throw new NotSupportedException("Only an added Request can be exported, not " + e.parametersValue["modificationTypeValue"] + " of " + entry["ObjectType"] + ".");
                }
                Guid requestUuid = Initiate(entry);
                if (requestUuid == Guid.Empty)
                {
                    throw new InvalidOperationException("No request was submitted for " + entry["DN"] + ".");
                }
                exportInterface.SetAnchor(requestUuid.ToString());
            }
            catch (TargetInvocationException ex)
            {
                exportInterface.PassExceptionTextFromExportEntryWorkflow(ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                exportInterface.PassExceptionTextFromExportEntryWorkflow(ex.Message);
            }
            exportInterface.SetWaitHandle();
        }

        private void OnEndExport(object sender, ExportEventArgs e)
        {
            context.CloseActivity();
        }

        /// <summary>
        /// Calls the Initiate...RequestByProfileUuid method of ClmMaProxy that req_type names, each of
        /// its parameters taken from the entry's attribute of that meaning.
        /// </summary>
        private Guid Initiate(Dictionary<string, object> entry)
        {
            // The name is built from req_type. For example, "Duplicate" gives
            // InitiateDuplicateRequestByProfileUuid; a type with no such method gets the
            // NotSupportedException below.
            MethodInfo initiate = typeof(ClmMaProxy).GetMethod("Initiate" + entry["req_type"] + "RequestByProfileUuid");
            if (initiate == null)
            {
                throw new NotSupportedException("Unknown request type: " + entry["req_type"]);
            }
            List<object> arguments = new List<object>();
            // Arguments follow the method's declared parameter order, and each one is mapped by
            // the parameter's name, so one mapping serves every request type.
            foreach (ParameterInfo parameter in initiate.GetParameters())
            {
                arguments.Add(Argument(parameter.Name, entry));
            }
            // The unboxing cast requires the method to return a Guid.
            return (Guid)initiate.Invoke(proxy, arguments.ToArray());
        }

        private object Argument(string parameterName, Dictionary<string, object> entry)
        {
            switch (parameterName)
            {
                case "profileUuid":
                    return ToGuid(entry["req_profile_uuid"]);
                case "profileTemplate":
                    return ToGuid(entry["req_profile_template_uuid"]);
                case "permanentSmartCardUuid":
                    return ToGuid(entry["req_permanent_sc_uuid"]);
                case "originatorUuid":
                    return AccountGuid(entry["req_originator_user_name"]);
                case "targetUserUuid":
                    return AccountGuid(entry["req_target_user_name"]);
                case "comment":
                    return entry["req_comment"];
                case "requestPriority":
                    return Convert.ToByte(entry["req_priority"]);
                case "reason":
                    return Enum.Parse(typeof(OnlineUpdateReason), (string)entry["req_reason"]);
                // Any parameter name not listed above is filled with the data collection.
                default:
                    // dataCollection: each value of req_data is name=value.
                    HybridDictionary dataCollection = new HybridDictionary();
                    // A missing (null) req_data gives an empty collection.
                    foreach (object pair in (IEnumerable)entry["req_data"] ?? new object[0])
                    {
                        // The split is at the first '=' only: "pin=a=b" gives the name "pin" and
                        // the value "a=b", and "flag" gives "flag" with a null value. A repeated
                        // name keeps its last value.
                        string[] nameValue = pair.ToString().Split(new char[] { '=' }, 2);
                        dataCollection[nameValue[0]] = nameValue.Length > 1 ? nameValue[1] : null;
                    }
                    return dataCollection;
            }
        }

        private static Guid ToGuid(object value)
        {
            // Null gives Guid.Empty; a string that is not a GUID throws FormatException.
            return value == null ? Guid.Empty : new Guid((string)value);
        }

        private Guid AccountGuid(object accountName)
        {
            // Each call is a remote lookup on the proxy. Null gives Guid.Empty without a call.
            return accountName == null ? Guid.Empty : proxy.GetGuidFromAccountName((string)accountName);
        }
    }
}
