/*
 * Plain data contract holding three serializable strings, a message, a type and a resolution, for
 * a JSON fault body. It does not derive from Exception and has no behavior of its own.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.ServiceModel;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Service.Web.Errors
{
    /// <summary>
    /// Special exception to serve as the JSON response to any ResourceException.
    /// </summary>
    [DataContract]
    public class DefaultFaultException
    {
        /// <summary>
        /// Each DataMember appears in the serialized body under its property name.
        /// </summary>
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Resolution { get; set; }
    }
}
