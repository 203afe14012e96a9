using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1;
using Melretro.SQLEnterpriseJobManager.Service.Web;
using Melretro.SQLEnterpriseJobManager.Service.Web.Errors;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Service
{
    /// <summary>
    /// The service's REST contract hosted in this process as SjmResources hosts it, without the
    /// licence check and the authorization, on the in-memory DAO layer: a request reaches the
    /// operation whose template fits it best, as WCF's dispatcher routes it.
    /// </summary>
    public sealed class OperationSelectionTests : IDisposable
    {
        private readonly WebServiceHost _host;
        private readonly string _baseUrl;

        public OperationSelectionTests()
        {
            _host = ServiceProcess.OpenHost(typeof(SjmResources), typeof(IWebService1), "SQLEnterpriseJobManager/v1", out _baseUrl);
        }

        /// <summary>
        /// Each URL also fits a template with a variable where it has a literal (GetJobById,
        /// UpdateInstance, GetJobChainById, GetAlertRuleById), which would refuse the literal as an id with 400.
        /// </summary>
        [Theory]
        [InlineData("GET", "/jobs/history/filters", null)]
        [InlineData("PUT", "/instances/bulkeditjobs", "{\"jobInstancePair\":[]}")]
        [InlineData("GET", "/jobChains/summary", null)]
        [InlineData("GET", "/rules/filters", null)]
        public void LiteralSegment_IsPreferredToAVariable(string method, string path, string json)
        {
            Assert.Equal(200, HttpReply.Send(method, _baseUrl + path, null, json).StatusCode);
        }

        [Fact]
        public void UrlOfOtherMethodsOnly_Is405()
        {
            Assert.Equal(405, HttpReply.Send("DELETE", _baseUrl + "/jobChains/summary").StatusCode);
        }

        public void Dispose()
        {
            _host.Abort();
        }
    }
}
