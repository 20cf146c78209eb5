/*
 * Tests of the remoted proxy: each test gets a fresh transparent proxy from Server, calls it, then
 * checks either what reached Submit's recorded list of submissions or what the directory lookups
 * return. Submitted accumulates across tests, so tests find their own entry by the returned
 * request UUID and compare counts taken before and after a call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Remoting;
using Microsoft.Clm.BusinessLayer;
using Microsoft.Clm.Common.Requests;
using ExtensibleWfMA;
using Xunit;

namespace ClmWfMA.Tests
{
    public class ClmMaProxyTests
    {
        /// <summary>
        /// Profile UUID passed by all three request tests, so several submissions share it and
        /// cannot be told apart by profile.
        /// </summary>
        static readonly Guid Profile = new Guid("bbbbbbbb-0000-0000-0000-000000000001");

        static KeyValuePair<Request, ValidatedData> Submitted(Guid requestUuid)
        {
            // Single throws if no entry or more than one entry carries the UUID, so each lookup
            // also asserts the request was recorded exactly once.
            return Submit.Submitted.Single(s => s.Key.RequestUUID == requestUuid);
        }

        [Fact]
        public void RequestByProfileUuidIsSubmittedAsItsKind()
        {
            HybridDictionary data = new HybridDictionary { { "reason", "lost" } };
            Guid uuid = Server.Proxy.InitiateSuspendRequestByProfileUuid(Profile, data, "card lost", 3);

            KeyValuePair<Request, ValidatedData> submitted = Submitted(uuid);
            Assert.Equal(RequestType.Suspend, submitted.Key.Type);
            Assert.Equal(Profile, submitted.Key.ProfileUuid);
            Assert.Equal("card lost", submitted.Key.Comment);
            Assert.Equal(3, submitted.Key.Priority);
            Assert.Equal("lost", submitted.Value.Data["reason"]);
        }

        [Fact]
        public void OnlineUpdateReturnsTheSubmittedRequest()
        {
            Guid uuid = Server.Proxy.InitiateOnlineUpdateRequestByProfileUuid(Profile, new HybridDictionary(), "renew", 1, OnlineUpdateReason.CertificateRenewal);

            Assert.NotEqual(Guid.Empty, uuid);
            Assert.Equal(RequestType.OnlineUpdate, Submitted(uuid).Key.Type);
        }

        [Fact]
        public void DuplicateWithoutDataThrowsAndSubmitsNothing()
        {
            // Count is taken first because entries from earlier tests remain; an equal count
            // afterwards shows the null data was rejected before anything was submitted.
            int before = Submit.Submitted.Count;
            Assert.Throws<ArgumentNullException>(() => Server.Proxy.InitiateDuplicateRequestByProfileUuid(Profile, null, "copy", 1));
            Assert.Equal(before, Submit.Submitted.Count);
        }

        [Fact]
        public void DirectoryAnswersTemplatesAndAccounts()
        {
            var templates = Server.Proxy.GetProfileTemplates();
            Assert.Equal(new[] { "Smartcard User", "Temporary Card" }, templates.Select(t => t.Name));
            Assert.Equal(new Guid("aaaaaaaa-0000-0000-0000-000000000002"), templates[1].Uuid);

            Assert.Equal(new Guid("22222222-2222-2222-2222-222222222222"), Server.Proxy.GetGuidFromAccountName(@"contoso\bob"));
            Assert.Throws<ArgumentException>(() => Server.Proxy.GetGuidFromAccountName(@"CONTOSO\nobody"));
        }

        [Fact]
        public void ConnectionTestOverTheChannel()
        {
            ClmMaProxy proxy = Server.Proxy;
            // Confirms the call crosses the remoting channel rather than reaching a local object.
            Assert.True(RemotingServices.IsTransparentProxy(proxy));
            Assert.True(proxy.connectionTest());
        }
    }
}
