// Stand-in for Microsoft.Clm, the business layer of the certificate management server (a server
// product). Requests are created and recorded in memory; users and profile templates come from
// ClmDirectory.txt in the current folder, lines "user DOMAIN\name <guid>" and "template <guid> <name>".
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Xml;
using Microsoft.Clm.Common;
using Microsoft.Clm.Common.AD;
using Microsoft.Clm.Common.Requests;
using Microsoft.Clm.Shared.ProfileTemplates;

namespace Microsoft.Clm.Common
{
    public enum ApplicationUserRole { Portal }

    public static class ClmConfiguration
    {
        public static string ConnectionString { get; private set; }

        /// <summary>Reads the first connectionStrings/add of a web.config.</summary>
        public static void LoadFromFile(string path)
        {
            XmlDocument config = new XmlDocument();
            config.Load(path.Replace('\\', '/'));
            XmlElement add = (XmlElement)config.SelectSingleNode("//connectionStrings/add");
            ConnectionString = add.GetAttribute("connectionString");
        }
    }

    internal static class ClmDirectory
    {
        /// <summary>The lines of ClmDirectory.txt that begin with the kind, split into kind and two fields.</summary>
        internal static IEnumerable<string[]> Lines(string kind)
        {
            foreach (string line in File.ReadAllLines("ClmDirectory.txt"))
            {
                string[] fields = line.Trim().Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 3 && fields[0] == kind) yield return fields;
            }
        }
    }
}

namespace Microsoft.Clm.Common.AD
{
    public class UserProfile
    {
        public Guid Uuid { get; internal set; }
    }

    public static class UserProfiles
    {
        public static UserProfile[] GetUserProfiles()
        {
            List<UserProfile> profiles = new List<UserProfile>();
            foreach (string[] template in ClmDirectory.Lines("template")) profiles.Add(new UserProfile { Uuid = new Guid(template[1]) });
            return profiles.ToArray();
        }
    }
}

namespace Microsoft.Clm.Shared.ProfileTemplates
{
    [Serializable]
    public class ProfileTemplate
    {
        public Guid Uuid { get; set; }
        public string Name { get; set; }
    }
}

namespace Microsoft.Clm.Common.Requests
{
    public enum RequestType { Enroll, Duplicate, TemporaryEnroll, TemporaryCardDisable, TemporaryCardRetire, Disable, Retire, Recover, RecoverOnBehalf, Suspend, Reinstate, OnlineUpdate, Renew, Unblock }

    public enum OnlineUpdateReason { CertificateRenewal, ProfileTemplateUpdate, CertificateExpiration }

    public class Request
    {
        public RequestType Type { get; internal set; }
        public Guid RequestUUID { get; internal set; }
        public Guid ProfileUuid { get; internal set; }
        public Guid ProfileTemplateUuid { get; internal set; }
        public Guid OriginatorUuid { get; internal set; }
        public Guid TargetUserUuid { get; internal set; }
        public Guid PermanentSmartcardUuid { get; internal set; }
        public OnlineUpdateReason Reason { get; internal set; }
        public string Comment { get; internal set; }
        public byte Priority { get; internal set; }
    }

    public class RequestCollection : List<Request> { }

    public class RequestState
    {
        public Guid RequestUUID { get; internal set; }
    }
}

namespace Microsoft.Clm.BusinessLayer
{
    public class ValidatedData
    {
        /// <summary>The data collection that was validated; null when the request carries none.</summary>
        public HybridDictionary Data { get; internal set; }
    }

    public static class DataValidator
    {
        public static ValidatedData Validate(ApplicationUserRole role, Request request, HybridDictionary data)
        {
            return new ValidatedData { Data = data };
        }
    }

    public static class Submit
    {
        /// <summary>Every request submitted in this process, with its data, in order.</summary>
        public static readonly List<KeyValuePair<Request, ValidatedData>> Submitted = new List<KeyValuePair<Request, ValidatedData>>();

        public static RequestState SubmitRequest(ref Request request, ValidatedData data)
        {
            lock (Submitted) Submitted.Add(new KeyValuePair<Request, ValidatedData>(request, data));
            Console.WriteLine("Submitted {0} request {1} for profile {2}", request.Type, request.RequestUUID, request.ProfileUuid);
            return new RequestState { RequestUUID = request.RequestUUID };
        }
    }

    public static class Create
    {
        private static Request New(RequestType type, Guid profileUuid, string comment, byte priority)
        {
            return new Request { Type = type, RequestUUID = Guid.NewGuid(), ProfileUuid = profileUuid, Comment = comment, Priority = priority };
        }

        public static Request CreateEnrollRequest(Guid profileTemplateUuid, Guid targetUserUuid, string comment, byte priority)
        {
            Request request = New(RequestType.Enroll, Guid.Empty, comment, priority);
            request.ProfileTemplateUuid = profileTemplateUuid;
            request.TargetUserUuid = targetUserUuid;
            return request;
        }

        public static Request CreateTemporaryEnrollRequestByProfileUuid(Guid profileTemplateUuid, Guid originatorUuid, Guid targetUserUuid, string comment, Guid permanentSmartcardUuid, byte priority)
        {
            Request request = CreateEnrollRequest(profileTemplateUuid, targetUserUuid, comment, priority);
            request.Type = RequestType.TemporaryEnroll;
            request.OriginatorUuid = originatorUuid;
            request.PermanentSmartcardUuid = permanentSmartcardUuid;
            return request;
        }

        public static RequestCollection CreateOnlineUpdateRequestByProfileUuid(Guid profileUuid, OnlineUpdateReason reason, string data, string comment, byte priority)
        {
            Request request = New(RequestType.OnlineUpdate, profileUuid, comment, priority);
            request.Reason = reason;
            return new RequestCollection { request };
        }

        public static Request CreateDuplicateRequestByProfileUuid(Guid profileUuid, string comment, byte priority) { return New(RequestType.Duplicate, profileUuid, comment, priority); }
        public static Request CreateTemporaryCardDisableRequestByProfileUuid(Guid profileUuid, string comment, byte priority) { return New(RequestType.TemporaryCardDisable, profileUuid, comment, priority); }
        public static Request CreateDisableRequestByProfileUuid(Guid profileUuid, string comment, byte priority) { return New(RequestType.Disable, profileUuid, comment, priority); }
        public static Request CreateRetireRequestByProfileUuid(Guid profileUuid, string comment, byte priority) { return New(RequestType.Retire, profileUuid, comment, priority); }
        public static Request CreateTemporaryCardRetireRequestByProfileUuid(Guid profileUuid, string comment, byte priority) { return New(RequestType.TemporaryCardRetire, profileUuid, comment, priority); }
        public static Request CreateRecoverOnBehalfRequestByProfileUuid(Guid profileUuid, string comment, byte priority) { return New(RequestType.RecoverOnBehalf, profileUuid, comment, priority); }
        public static Request CreateRecoverRequestByProfileUuid(Guid profileUuid, string comment, byte priority) { return New(RequestType.Recover, profileUuid, comment, priority); }
        public static Request CreateSuspendRequestByProfileUuid(Guid profileUuid, string comment, byte priority) { return New(RequestType.Suspend, profileUuid, comment, priority); }
        public static Request CreateReinstateRequestByProfileUuid(Guid profileUuid, string comment, byte priority) { return New(RequestType.Reinstate, profileUuid, comment, priority); }
        public static Request CreateRenewRequestByProfileUuid(Guid profileUuid, string comment, byte priority) { return New(RequestType.Renew, profileUuid, comment, priority); }
        public static Request CreateUnblockRequest(Guid profileUuid, string comment, byte priority) { return New(RequestType.Unblock, profileUuid, comment, priority); }
    }

    public static class Users
    {
        public static Guid ConvertNameToGuid(string accountName)
        {
            foreach (string[] user in ClmDirectory.Lines("user"))
                if (string.Equals(user[1], accountName, StringComparison.OrdinalIgnoreCase)) return new Guid(user[2]);
            throw new ArgumentException("Unknown account: " + accountName);
        }
    }
}

namespace Microsoft.Clm.BusinessLayer.Shared
{
    public static class FindOperations
    {
        public static ProfileTemplate GetProfileTemplate(Guid uuid)
        {
            foreach (string[] template in ClmDirectory.Lines("template"))
                if (new Guid(template[1]) == uuid) return new ProfileTemplate { Uuid = uuid, Name = template[2] };
            throw new ArgumentException("Unknown profile template: " + uuid);
        }
    }
}
