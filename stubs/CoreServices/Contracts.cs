// Stand-in for Melretro Core Services, a server of the same product suite that can't be had here.
// These are the JSON bodies that the service sends to it and reads back (DataContractJsonSerializer),
// with the member names of the service's own contracts in Core src/CommonLayer and src/Domain.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServicesStub
{
    /// <summary>Body of POST Applications (CommonLayer/CreateApplication.cs).</summary>
    [DataContract]
    public class CreateApplication
    {
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public string Abbreviation { get; set; }
        [DataMember(Order = 3)] public string Version { get; set; }
        [DataMember(Order = 4)] public string ServiceBaseUrl { get; set; }
    }

    /// <summary>A registered application (CommonLayer/Application.cs, without ServiceUser).</summary>
    [DataContract]
    public class Application
    {
        [DataMember(Order = 1)] public int Id { get; set; }
        [DataMember(Order = 2, EmitDefaultValue = false)] public string Name { get; set; }
        [DataMember(Order = 3)] public string Abbreviation { get; set; }
        [DataMember(Order = 4)] public string Version { get; set; }
        [DataMember(Order = 5)] public string ServiceBaseUrl { get; set; }
        [DataMember(Order = 6)] public bool IsActive { get; set; }
        [DataMember(Order = 7)] public DateTime UtcRegistered { get; set; }
        [DataMember(Order = 8)] public DateTime? UtcDeleted { get; set; }
    }

    /// <summary>Item of POST Instances (CommonLayer CreateInstance, Domain MelretroCoreInstance).</summary>
    [DataContract]
    public class CreateInstance
    {
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public int Rank { get; set; }
        [DataMember(Order = 3)] public DateTime UtcFirstSeen { get; set; }
        [DataMember(Order = 4)] public string Owner { get; set; }
        [DataMember(Order = 5)] public string Location { get; set; }
        [DataMember(Order = 6)] public string Comments { get; set; }
    }

    /// <summary>An instance as the clients read it (Id, Name); the rest is kept here only.</summary>
    [DataContract]
    public class CommonInstance
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        public CreateInstance Details;
        public List<string> Tags = new List<string>();
    }

    /// <summary>Item of the reply to POST Instances (CreateInstanceResult, AddMelretroCoreInstanceResult).</summary>
    [DataContract]
    public class CreateInstanceResult
    {
        [DataMember] public string Action { get; set; }
        [DataMember] public CommonInstance Instance { get; set; }
    }

    /// <summary>Item of POST Databases (CommonLayer/CommonDatabase.cs).</summary>
    [DataContract]
    public class CreateDatabase
    {
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public string Owner { get; set; }
    }

    [DataContract]
    public class CommonDatabase
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        public string Owner;
    }

    [DataContract]
    public class CreateDatabaseResult
    {
        [DataMember] public string Action { get; set; }
        [DataMember] public CommonDatabase Database { get; set; }
    }

    /// <summary>
    /// Items of POST Applications/{id}/Instances (Domain/SetApplicationInstanceRequest.cs). The client
    /// sends the derived types with a "__type" hint, so names and namespace must match.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/commonlayer")]
    public class SetApplicationInstanceRequest
    {
        [DataMember(Order = 2)] public int InstanceId { get; set; }
    }

    [DataContract(Namespace = "http://schemas.vendor.example/commonlayer")]
    public class SetApplicationInstanceIgnored : SetApplicationInstanceRequest
    {
        [DataMember(Order = 3)] public bool IsIgnored { get; set; }
    }

    [DataContract(Namespace = "http://schemas.vendor.example/commonlayer")]
    public class SetApplicationInstanceManaged : SetApplicationInstanceRequest
    {
        [DataMember(Order = 3)] public bool IsManaged { get; set; }
    }

    /// <summary>A link between an application (or product) and an instance (Domain/ApplicationInstance.cs).</summary>
    [DataContract]
    public class ApplicationInstance
    {
        [DataMember(Order = 1)] public int ApplicationId { get; set; }
        [DataMember(Order = 2)] public int InstanceId { get; set; }
        [DataMember(Order = 3, EmitDefaultValue = false)] public bool IsManaged { get; set; }
        [DataMember(Order = 4, EmitDefaultValue = false)] public bool IsIgnored { get; set; }
        [DataMember(Order = 5, EmitDefaultValue = false)] public DateTime? UtcRegistered { get; set; }
    }

    /// <summary>A user as GET Users returns it (Domain/CommonUser.cs).</summary>
    [DataContract]
    public class CommonUser
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string EmailAddress { get; set; }
    }

    /// <summary>Item of GET Tags and GET Applications/{id}/Tags: a tag and how many instances carry it.</summary>
    [DataContract]
    public class WeightedTag
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public int Weight { get; set; }
    }
}
