/*
 * Exposes request submission and database reads through a MarshalByRefObject, so it can be called
 * across an application-domain boundary. Each Initiate method builds a request through Create,
 * checks the supplied data through Validate in the Portal role, hands both to Submit and returns
 * the new request's UUID. The import methods open a SQL connection whose string comes from
 * GetConnectionString, fill a DataTable with profile or request rows, and close the connection.
 * Full imports read all profiles, or all requests except four status values. Delta imports read
 * only rows whose timestamp is at least a value the caller passes in. GetSqlDatabaseTimeStamp
 * produces that value, so a caller can save it and pass it to a later delta import.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Globalization;
using Microsoft.Clm.Common.AD;
using Microsoft.Clm.Shared.ProfileTemplates;
using Microsoft.Clm.Common.Requests;
using Microsoft.Clm.BusinessLayer;
using Microsoft.Clm.Common;
using Microsoft.Win32;


namespace ExtensibleWfMA
{
	/// <summary>
	/// Calls from another AppDomain reach this one instance through a proxy instead of a copy. The
	/// class holds no fields, so each call stands on its own.
	/// </summary>
	public class ClmMaProxy : MarshalByRefObject
	{
		/// <summary>
		/// Pass-through to DataValidator. Every Initiate method calls it with
		/// ApplicationUserRole.Portal, and its ValidatedData result is what Submit receives along
		/// with the request.
		/// </summary>
		private ValidatedData Validate(ApplicationUserRole applicationUserRole, Request request, HybridDictionary data)
		{
			return DataValidator.Validate(applicationUserRole, request, data);
		}

		/// <summary>
		/// Same three steps as the other single-request methods: create the request for the
		/// profile, validate dataCollection against it, then submit. Only this method rejects a
		/// null dataCollection up front; the others pass null on to Validate.
		/// </summary>
		public Guid InitiateDuplicateRequestByProfileUuid(Guid profileUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			if (dataCollection == null) throw new ArgumentNullException("dataCollection");
			Request request = Create.CreateDuplicateRequestByProfileUuid(profileUuid, comment, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			// Submit takes the request by ref, so the local variable may refer to a different
			// object afterwards. The returned UUID is read from the RequestState, not from the
			// request.
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		public Guid InitiateTempCardDisableRequestByProfileUuid(Guid profileUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			Request request = Create.CreateTemporaryCardDisableRequestByProfileUuid(profileUuid, comment, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		public Guid InitiateDisableRequestByProfileUuid(Guid profileUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			Request request = Create.CreateDisableRequestByProfileUuid(profileUuid, comment, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		public Guid InitiateRetireRequestByProfileUuid(Guid profileUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			Request request = Create.CreateRetireRequestByProfileUuid(profileUuid, comment, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		public Guid InitiateTempCardRetireRequestByProfileUuid(Guid profileUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			Request request = Create.CreateTemporaryCardRetireRequestByProfileUuid(profileUuid, comment, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		/// <summary>
		/// Unlike the profile-based methods, the request is built from a profile template and a
		/// target user rather than from an existing profile.
		/// </summary>
		public Guid InitiateEnrollRequestByProfileUuid(Guid profileTemplate, Guid originatorUuid, Guid targetUserUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			Request request = Create.CreateEnrollRequest(profileTemplate, targetUserUuid, comment, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		public Guid InitiateRecoverOnBehalfRequestByProfileUuid(Guid profileUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			Request request = Create.CreateRecoverOnBehalfRequestByProfileUuid(profileUuid, comment, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		public Guid InitiateRecoverRequestByProfileUuid(Guid profileUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			Request request = Create.CreateRecoverRequestByProfileUuid(profileUuid, comment, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		public Guid InitiateTempCardUnlinkedRequestByProfileUuid(Guid profileTemplate, Guid originatorUuid, Guid targetUserUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			// Passing Guid.Empty as the permanent smart card argument is what separates this from
			// the linked variant below, which passes permanentSmartCardUuid in the same position.
			Request request = Create.CreateTemporaryEnrollRequestByProfileUuid(profileTemplate, originatorUuid, targetUserUuid, comment, Guid.Empty, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		public Guid InitiateTempCardLinkedRequestByProfileUuid(Guid profileTemplate, Guid profileUuid, Guid originatorUuid, Guid targetUserUuid, Guid permanentSmartCardUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			Request request = Create.CreateTemporaryEnrollRequestByProfileUuid(profileTemplate, originatorUuid, targetUserUuid, comment, permanentSmartCardUuid, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		public Guid InitiateSuspendRequestByProfileUuid(Guid profileUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			Request request = Create.CreateSuspendRequestByProfileUuid(profileUuid, comment, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		public Guid InitiateReinstateRequestByProfileUuid(Guid profileUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			Request request = Create.CreateReinstateRequestByProfileUuid(profileUuid, comment, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		public Guid InitiateOnlineUpdateRequestByProfileUuid(Guid profileUuid, HybridDictionary dataCollection, string comment, byte requestPriority, OnlineUpdateReason reason)
		{
			RequestCollection requests = Create.CreateOnlineUpdateRequestByProfileUuid(profileUuid, reason, string.Empty, comment, requestPriority);

			// One call can yield several requests, and each one is validated and submitted
			// separately with the same dataCollection.
			for (int i = 0; i < requests.Count; i++)
			{
				Request r = requests[i];
				ValidatedData vd = this.Validate(ApplicationUserRole.Portal, r, dataCollection);
				Submit.SubmitRequest(ref r, vd);
			}
			// The result is read from the collection after the loop, not from a RequestState. With
			// three requests, only requests[0]'s UUID reaches the caller; with none, the caller
			// gets Guid.Empty.
			if (requests.Count > 0)
			{
				return requests[0].RequestUUID;
			}
			else
				return Guid.Empty;
		}

		public Guid InitiateRenewRequestByProfileUuid(Guid profileUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			Request request = Create.CreateRenewRequestByProfileUuid(profileUuid, comment, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		public Guid InitiateUnblockRequestByProfileUuid(Guid profileUuid, HybridDictionary dataCollection, string comment, byte requestPriority)
		{
			Request request = Create.CreateUnblockRequest(profileUuid, comment, requestPriority);
			ValidatedData vd = this.Validate(ApplicationUserRole.Portal, request, dataCollection);
			RequestState requestState = Submit.SubmitRequest(ref request, vd);
			return requestState.RequestUUID;
		}

		/// <summary>
		/// Every Profiles row is returned. The left joins keep profiles that have no cached user
		/// name or no smart card, with nulls in those columns.
		/// </summary>
		public DataTable FullImportProfiles(string sqlUserName, string sqlPassword, bool sqlAuth, string miisSpecifiedConnectionString)
		{
			using (SqlConnection dbConn = new SqlConnection())
			{
				dbConn.ConnectionString = this.GetConnectionString(sqlUserName, sqlPassword, sqlAuth, miisSpecifiedConnectionString);
				dbConn.Open();

                //get list of profiles and link the assigned user name
                string profileQuery = "select Profiles.* , UserNameCache.unc_user_nt4_name AS pr_assigned_user_name, sc_status, sc_serial_number, sc_permanent_sc_uuid";
                // NOLOCK reads without taking shared locks, so rows changed by uncommitted
                // transactions can be read.
                profileQuery = profileQuery + " FROM Profiles with (NOLOCK)";
                profileQuery = profileQuery + " LEFT OUTER JOIN UserNameCache ON Profiles.pr_assigned_user_uuid = UserNameCache.unc_user_uuid";
                profileQuery = profileQuery + " LEFT OUTER JOIN Smartcards ON Profiles.pr_sc_uuid = Smartcards.sc_uuid";

                SqlDataAdapter dataAdapter = new SqlDataAdapter(profileQuery, dbConn);
                DataSet dataSet = new DataSet();

                // Fill copies the rows into the DataSet, so the returned table stays usable after
                // the connection closes. The table name given here is the key used to fetch the
                // table back.
                dataAdapter.Fill(dataSet, "FullImportProfiles");
                dbConn.Close();
                return dataSet.Tables["FullImportProfiles"];
			}
        }

        public DataTable DeltaImportProfiles(string startingTimeStamp, string sqlUserName, string sqlPassword, bool sqlAuth, string miisSpecifiedConnectionString)
        {
            using (SqlConnection dbConn = new SqlConnection())
            {
                dbConn.ConnectionString = this.GetConnectionString(sqlUserName, sqlPassword, sqlAuth, miisSpecifiedConnectionString);
                dbConn.Open();

                //get list of profiles and link the assigned user name
                string profileQuery = "select Profiles.* , UserNameCache.unc_user_nt4_name AS pr_assigned_user_name, sc_status, sc_serial_number, sc_permanent_sc_uuid";
                profileQuery = profileQuery + " FROM Profiles with (NOLOCK)";
                profileQuery = profileQuery + " LEFT OUTER JOIN UserNameCache ON Profiles.pr_assigned_user_uuid = UserNameCache.unc_user_uuid";
                profileQuery = profileQuery + " LEFT OUTER JOIN Smartcards ON Profiles.pr_sc_uuid = Smartcards.sc_uuid";
                // The comparison is >= rather than >, so rows whose pr_ts equals the saved value
                // come back again in the next delta.
                profileQuery = profileQuery + " WHERE pr_ts >= @startingTimeStamp";

                SqlDataAdapter dataAdapter = new SqlDataAdapter(profileQuery, dbConn);
                // The timestamp arrives as a decimal string. long.Parse with the invariant culture
                // turns "2000" into 2000 whatever the machine's culture, and a non-numeric string
                // throws FormatException before the query runs.
                dataAdapter.SelectCommand.Parameters.Add("@startingTimeStamp", SqlDbType.BigInt).Value = long.Parse(startingTimeStamp, CultureInfo.InvariantCulture);
                DataSet dataSet = new DataSet();
                dataAdapter.Fill(dataSet, "DeltaImportProfiles");
                dbConn.Close();
                return dataSet.Tables["DeltaImportProfiles"];
            }
        }
		
        /// <summary>
        /// Unlike DeltaImportRequests, this full import drops rows whose req_status equals any of
        /// the four values below; the delta import still returns them.
        /// </summary>
        public DataTable FullImportRequests(string sqlUserName, string sqlPassword, bool sqlAuth, string miisSpecifiedConnectionString)
		{
			using (SqlConnection dbConn = new SqlConnection())
			{
				dbConn.ConnectionString = this.GetConnectionString(sqlUserName, sqlPassword, sqlAuth, miisSpecifiedConnectionString);
				dbConn.Open();
                int c_dbFailure = 8;
                int c_srcProcedure = 4;
                int c_dbConflict = 9;
                int c_success = 17;

				//get list of requests and link the target user name
				string requestQuery = "SELECT Requests.* , UserNameCache.unc_user_nt4_name AS req_target_user_name ";
				requestQuery += "FROM Requests WITH (NOLOCK) LEFT OUTER JOIN UserNameCache ON Requests.req_target_user_uuid = UserNameCache.unc_user_uuid ";

                // The local integer constants are concatenated into the SQL text as quoted
                // literals, giving for example req_status <> '8'.
                requestQuery = requestQuery + "WHERE req_status <> '" + c_dbFailure + "' ";
                requestQuery = requestQuery + "AND req_status <> '" + c_srcProcedure + "' ";
                requestQuery = requestQuery + "AND req_status <> '" + c_dbConflict + "' ";
                requestQuery = requestQuery + "AND req_status <> '" + c_success + "' ";

				SqlDataAdapter dataAdapter = new SqlDataAdapter(requestQuery, dbConn);
				DataSet dataSet = new DataSet();

				dataAdapter.Fill(dataSet, "FullImportRequests");
				dbConn.Close();
				return dataSet.Tables["FullImportRequests"];
			}
		}

        public DataTable DeltaImportRequests(string startingTimeStamp, string sqlUserName, string sqlPassword, bool sqlAuth, string miisSpecifiedConnectionString)
        {
            using (SqlConnection dbConn = new SqlConnection())
            {
                dbConn.ConnectionString = this.GetConnectionString(sqlUserName, sqlPassword, sqlAuth, miisSpecifiedConnectionString);
                dbConn.Open();

                //get list of requests and link the target user name
                string requestQuery = "select Requests.* , UserNameCache.unc_user_nt4_name AS req_target_user_name";
                requestQuery = requestQuery + " FROM Requests with (NOLOCK) LEFT OUTER JOIN UserNameCache ON Requests.req_target_user_uuid = UserNameCache.unc_user_uuid";
                // Same >= rule as the profile delta: a row whose req_ts equals the saved value is
                // returned again.
                requestQuery = requestQuery + " WHERE req_ts >= @startingTimeStamp";

                SqlDataAdapter dataAdapter = new SqlDataAdapter(requestQuery, dbConn);
                dataAdapter.SelectCommand.Parameters.Add("@startingTimeStamp", SqlDbType.BigInt).Value = long.Parse(startingTimeStamp, CultureInfo.InvariantCulture);
                DataSet dataSet = new DataSet();

                dataAdapter.Fill(dataSet, "DeltaImportRequests");
                dbConn.Close();
                return dataSet.Tables["DeltaImportRequests"];
            }
        }
	
        public string GetSqlDatabaseTimeStamp(string sqlUserName, string sqlPassword, bool sqlAuth, string miisSpecifiedConnectionString)
		{
			using (SqlConnection dbConn = new SqlConnection())
			{
				dbConn.ConnectionString = this.GetConnectionString(sqlUserName, sqlPassword, sqlAuth, miisSpecifiedConnectionString);
				dbConn.Open();
				//convert 000000001234567d to int
				SqlCommand timestampCommand = new SqlCommand("select CONVERT(VARCHAR(20),CONVERT(BIGINT,@@dbts))");
				timestampCommand.Connection = dbConn;
				// ExecuteScalar returns the first column of the first row, here the single
				// converted value.
				string timestamp = timestampCommand.ExecuteScalar().ToString();
				dbConn.Close();
				return timestamp;
			}
		}

		private string BuildConnectionString(string connectionString)
		{
			// Windows authentication is used here. Only Initial Catalog and Data Source are copied
			// from the configured string, and every other key, including any credentials, is
			// dropped. Key matching ignores case and the spaces around a key, and empty entries
			// from a trailing ';' match nothing.
			string SQLConnectionString = "Connect Timeout=15;" + "Integrated Security=SSPI;" + "Persist Security Info=True;";
			string[] args = connectionString.Trim().Split(';');
			foreach (string pair in args)
			{
				string[] parameters = pair.Split('=');
				switch (parameters[0].Trim().ToLower())
				{
					case "initial catalog":
						SQLConnectionString += "Initial Catalog=" + parameters[1] + ";";
						break;
					case "data source":
						SQLConnectionString += "Data Source=" + parameters[1] + ";";
						break;
				}
			}
			return SQLConnectionString;
		}

		/// <summary>
		/// SQL-authentication variant. User ID and Password entries in the stored string are
		/// replaced by the supplied values, and either one the stored string lacks is appended
		/// after the loop. For example, "Data Source=db1;Initial Catalog=x" with user u and
		/// password p yields the fixed prefix followed by "Data Source=db1;Initial Catalog=x;User
		/// ID=u;Password=p;".
		/// </summary>
		private string BuildConnectionString(string connectionString, string sqlUserName, string sqlPassword)
		{
			string SQLConnectionString = "Connect Timeout=15;" + "Integrated Security=False;" + "Persist Security Info=True;";
			string[] args = connectionString.Trim().Split(';');
			foreach (string pair in args)
			{
				string[] parameters = pair.Split('=');
				switch (parameters[0].Trim().ToLower())
				{
					case "user id":
						SQLConnectionString += "User ID=" + sqlUserName + ";";
						break;
					case "password":
						SQLConnectionString += "Password=" + sqlPassword + ";";
						break;
					case "initial catalog":
						SQLConnectionString += "Initial Catalog=" + parameters[1] + ";";
						break;
					case "data source":
						SQLConnectionString += "Data Source=" + parameters[1] + ";";
						break;
				}
			}
			// Contains checks the string built so far, so a User ID entry already written in the
			// loop prevents a second one from being added.
			if (!SQLConnectionString.Contains("User ID="))
			{
				SQLConnectionString += "User ID=" + sqlUserName + ";";
			}
			if (!SQLConnectionString.Contains("Password="))
			{
				SQLConnectionString += "Password=" + sqlPassword + ";";
			}
			return SQLConnectionString;
		}

		/// <summary>
		/// There are four cases. With no miisSpecifiedConnectionString, the stored configuration
		/// string is rebuilt for SQL or Windows authentication depending on sqlAuth. With one, it
		/// is used as a composite format string when both user name and password are non-empty ({0}
		/// gets the user name, {1} the password), and used unchanged otherwise.
		/// </summary>
		private string GetConnectionString(string sqlUserName, string sqlPassword, bool sqlAuth, string miisSpecifiedConnectionString)
		{
			string connectionString = string.Empty;
			if (string.IsNullOrEmpty(miisSpecifiedConnectionString))
			{
				if (sqlAuth)
				{
					connectionString = BuildConnectionString(this.GetConnectionStringFromClm(), sqlUserName, sqlPassword);	
				}
				else
				{
					connectionString = BuildConnectionString(this.GetConnectionStringFromClm());	
				}
			}
			else
			{
				if (!string.IsNullOrEmpty(sqlUserName) && !string.IsNullOrEmpty(sqlPassword))
				{
					// For example, "Data Source=db1;User ID={0};Password={1}" with u and p becomes
					// "Data Source=db1;User ID=u;Password=p".
					connectionString = string.Format(miisSpecifiedConnectionString, sqlUserName, sqlPassword);	
				}
				else
				{
					connectionString = miisSpecifiedConnectionString;
				}
			}
			return connectionString;
		}

		/// <summary>
		/// Reads the WebFolder value from the registry key and appends web.config to it. It then
		/// loads that file into ClmConfiguration and returns the ConnectionString it exposes, so
		/// the load must come before that read.
		/// </summary>
		private string GetConnectionStringFromClm()
		{
			string connectionStringPath = null;
			RegistryKey setupKey = null;
			try {
				setupKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Clm\v1.0\Setup");
				string webFolder = (string)setupKey.GetValue("WebFolder");
				// Ensures a separator sits between folder and file name, so both X\web and X\web\
				// lead to X\web\web.config.
				if (!webFolder.EndsWith("\\")) webFolder = webFolder + "\\";
				connectionStringPath = webFolder + "web.config";
			} finally
			{
				// The finally block closes the registry key even when reading WebFolder throws.
				if (setupKey != null) setupKey.Close();
			}
			ClmConfiguration.LoadFromFile(connectionStringPath);
			return ClmConfiguration.ConnectionString;
		}

		/// <summary>
		/// Returns one template per user profile, at the same index as that profile. An empty
		/// profile list gives an empty array.
		/// </summary>
		public ProfileTemplate[] GetProfileTemplates()
		{
			Microsoft.Clm.Common.AD.UserProfile[] userProfiles = UserProfiles.GetUserProfiles();
			ProfileTemplate[] profileTemplates = new ProfileTemplate[userProfiles.GetLength(0)];
			for (int x = 0; x < userProfiles.GetLength(0); x++)
			{
				profileTemplates[x] = Microsoft.Clm.BusinessLayer.Shared.FindOperations.GetProfileTemplate(userProfiles[x].Uuid);
			}
			return profileTemplates;
		}

		public Guid GetGuidFromAccountName(string AccountName)
		{
			return Microsoft.Clm.BusinessLayer.Users.ConvertNameToGuid(AccountName);
		}

		/// <summary>
		/// Always returns true, so all a caller learns from it is whether the remote call reached
		/// this object.
		/// </summary>
		public bool connectionTest()
		{
			return true;
		}
	}
}
