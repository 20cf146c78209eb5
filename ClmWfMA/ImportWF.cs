using System;
using System.Data;
using System.Globalization;
using System.IO;
using Microsoft.MetadirectoryServices;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;

namespace ExtensibleWfMA
{
    /// <summary>
    /// The default import workflow. It reads the profiles and requests through ClmMaProxy, all of
    /// them on a full import and those stamped since the watermark in customDataValue on a delta
    /// import, writes them to the import file as attribute-value pairs and hands the new watermark
    /// back through IImportInterface.
    /// </summary>
    public class ImportWF : SequentialWorkflowActivity
    {
        public string filenameValue { get; set; }
        public string connectToValue { get; set; }
        public string userValue { get; set; }
        public string passwordValue { get; set; }
        public ConfigParameterCollection configParametersValue { get; set; }
        public bool fullImportValue { get; set; }
        public TypeDescriptionCollection typesValue { get; set; }
        public string customDataValue { get; set; }
        public string maFolderValue { get; set; }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            ClmMaProxy proxy = Connect(connectToValue);
            bool sqlAuth = !string.IsNullOrEmpty(userValue);
            string connectionString = ConnectionString(configParametersValue);
            // The watermark is taken before the reads, so a change made during them comes again next time.
            string watermark = proxy.GetSqlDatabaseTimeStamp(userValue, passwordValue, sqlAuth, connectionString);
            DataTable profiles, requests;
            if (fullImportValue)
            {
                profiles = proxy.FullImportProfiles(userValue, passwordValue, sqlAuth, connectionString);
                requests = proxy.FullImportRequests(userValue, passwordValue, sqlAuth, connectionString);
            }
            else
            {
                profiles = proxy.DeltaImportProfiles(customDataValue, userValue, passwordValue, sqlAuth, connectionString);
                requests = proxy.DeltaImportRequests(customDataValue, userValue, passwordValue, sqlAuth, connectionString);
            }
            using (StreamWriter writer = new StreamWriter(filenameValue))
            {
                Write(writer, "Profile", profiles);
                Write(writer, "Request", requests);
            }
            executionContext.GetService<IImportInterface>().SetCustomData(watermark);
            return ActivityExecutionStatus.Closed;
        }

        /// <summary>
        /// Each row as one object: its object class, then each attribute of the schema that the row
        /// holds a value for, then an empty line.
        /// </summary>
        private void Write(TextWriter writer, string objectType, DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                writer.WriteLine("objectclass:" + objectType);
                foreach (AttributeDescription attribute in typesValue[objectType].Attributes)
                {
                    if (table.Columns.Contains(attribute.Name) && !row.IsNull(attribute.Name))
                    {
                        writer.WriteLine(attribute.Name + ":" + Convert.ToString(row[attribute.Name], CultureInfo.InvariantCulture));
                    }
                }
                writer.WriteLine();
            }
        }

        /// <summary>The ClmMaProxy served at connectTo, once the channel is known to reach it.</summary>
        internal static ClmMaProxy Connect(string connectTo)
        {
            ClmMaProxy proxy = (ClmMaProxy)Activator.GetObject(typeof(ClmMaProxy), connectTo);
            proxy.connectionTest();
            return proxy;
        }

        /// <summary>
        /// The configured ConnectionString, or null so that the proxy reads the server's own configuration.
        /// </summary>
        internal static string ConnectionString(ConfigParameterCollection configParameters)
        {
            try
            {
                return configParameters["ConnectionString"].Value;
            }
            catch (NoSuchParameterException)
            {
                return null;
            }
        }
    }
}
