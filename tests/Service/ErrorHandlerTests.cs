using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Service.Web;
using Melretro.SQLEnterpriseJobManager.Service.Web.Errors;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Service
{
    [ServiceContract]
    public interface IThrowingResource
    {
        [OperationContract]
        [WebGet(UriTemplate = "/throw/{kind}", ResponseFormat = WebMessageFormat.Json)]
        string Throw(string kind);
    }

    /// <summary>Throws the exception named in the URL: "resource", "other" or an error code.</summary>
    public class ThrowingResource : IThrowingResource
    {
        public string Throw(string kind)
        {
            if (kind == "resource")
                throw new ResourceException("The rule is in use.", "details", 42, HttpStatusCode.Conflict);
            if (kind == "other")
                throw new InvalidOperationException("Something broke.");
            throw new ErrorCodeException(int.Parse(kind), "Error " + kind);
        }
    }

    /// <summary>
    /// The ErrorHandler as WebHttpBehaviorEx installs it on a webHttp endpoint (with the stand-in
    /// for Mono's dispatcher, as SjmResources adds it), answering over HTTP.
    /// </summary>
    public sealed class ErrorHandlerTests : IDisposable
    {
        private readonly WebServiceHost _host;
        private readonly string _baseUrl;

        public ErrorHandlerTests()
        {
            _host = ServiceProcess.OpenHost(typeof(ThrowingResource), typeof(IThrowingResource), "errors", out _baseUrl);
        }

        [Fact]
        public void ResourceException_GivesItsStatusCodeAndFailureBody()
        {
            HttpReply reply = HttpReply.Send("GET", _baseUrl + "/throw/resource");

            Assert.Equal(409, reply.StatusCode);
            FailureBody body = reply.Read<FailureBody>();
            Assert.Equal("The rule is in use.", body.Message);
            Assert.Equal(42, body.ErrorCode);
        }

        [Fact]
        public void OtherException_Gives500WithTheExceptionWrapped()
        {
            HttpReply reply = HttpReply.Send("GET", _baseUrl + "/throw/other");

            Assert.Equal(500, reply.StatusCode);
            JsonExceptionWrapper body = reply.Read<JsonExceptionWrapper>();
            Assert.Equal(3, body.ApplicationID);
            Assert.Equal((int)SQLEJMErrors.SVC_GENERIC_INSTANCE_ERROR, body.ApplicationErrorCode);
            Assert.Equal("Something broke.", body.Message);
            Assert.Null(body.StackTrace);
            Assert.Null(body.Source);
        }

        [Theory]
        [InlineData(SQLEJMErrors.SVC_GLOBAL_OBJECT_DOESNT_EXISTS, 404)]
        [InlineData(SQLEJMErrors.SVC_GLOBAL_SQLONLINE_OBJECT_DOESNT_EXISTS, 404)]
        [InlineData(SQLEJMErrors.SVC_GLOBAL_SQLONLINE_JOB_DOESNT_EXISTS, 404)]
        [InlineData(SQLEJMErrors.SVC_GLOBAL_OBJECT_WITH_FILTERS_DOESNT_EXISTS, 404)]
        [InlineData(SQLEJMErrors.SVC_GENERIC_INSTANCE_ERROR, 500)]
        public void ErrorCodeException_DoesntExistCodesGive404(SQLEJMErrors code, int status)
        {
            HttpReply reply = HttpReply.Send("GET", _baseUrl + "/throw/" + (int)code);

            Assert.Equal(status, reply.StatusCode);
            Assert.Equal((int)code, reply.Read<JsonExceptionWrapper>().ApplicationErrorCode);
        }

        public void Dispose()
        {
            _host.Abort();
        }
    }
}
