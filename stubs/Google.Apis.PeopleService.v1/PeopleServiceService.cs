// Stand-in for the Google.Apis.PeopleService.v1 package, which NuGet here does not serve: a small
// working replacement on the Google.Apis core, with only the members GooglePeopleActions calls
// (People.Get with PersonFields, Execute, Person.EmailAddresses). It sends the real HTTP request
// to "{BaseUri}v1/people/{id}?personFields=..." through the credential that the initializer gives.
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1
{
    public class PeopleServiceService : BaseClientService
    {
        public PeopleServiceService(Initializer initializer) : base(initializer)
        {
            People = new PeopleResource(this);
        }

        public virtual PeopleResource People { get; }
        public override string Name => "people";
        public override string BaseUri => BaseUriOverride ?? "https://people.googleapis.com/";
        public override string BasePath => "";
        public override IList<string> Features => new string[0];
    }

    public class PeopleResource
    {
        private readonly IClientService service;

        public PeopleResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Gets the person named by resourceName, e.g. "people/123".</summary>
        public virtual GetRequest Get(string resourceName)
        {
            return new GetRequest(service, resourceName);
        }

        public class GetRequest : ClientServiceRequest<Data.Person>
        {
            public GetRequest(IClientService service, string resourceName) : base(service)
            {
                ResourceName = resourceName;
                InitParameters();
            }

            [RequestParameter("resourceName", RequestParameterType.Path)]
            public virtual string ResourceName { get; private set; }

            [RequestParameter("personFields", RequestParameterType.Query)]
            public virtual string PersonFields { get; set; }

            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "v1/{+resourceName}";

            protected override void InitParameters()
            {
                base.InitParameters();
                // Only resourceName and personFields are registered here, and resourceName has no
                // pattern. The library's GetRequest also checks resourceName against
                // ^people/[^/]+$ and declares the requestMask.includeField and sources parameters.
                RequestParameters.Add("resourceName", new Parameter { Name = "resourceName", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("personFields", new Parameter { Name = "personFields", IsRequired = false, ParameterType = "query" });
            }
        }
    }
}

namespace Google.Apis.PeopleService.v1.Data
{
    public class Person
    {
        [JsonProperty("resourceName")]
        public virtual string ResourceName { get; set; }

        [JsonProperty("emailAddresses")]
        public virtual IList<EmailAddress> EmailAddresses { get; set; }
    }

    public class EmailAddress
    {
        [JsonProperty("value")]
        public virtual string Value { get; set; }

        [JsonProperty("metadata")]
        public virtual FieldMetadata Metadata { get; set; }
    }

    public class FieldMetadata
    {
        [JsonProperty("primary")]
        public virtual bool? Primary { get; set; }
    }
}
