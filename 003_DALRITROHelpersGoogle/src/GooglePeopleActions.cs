/*
 * Looks up a person's primary email through the Google People API, building the
 * PeopleServiceService client once, on first use, from the credential and config of the
 * GoogleActions held in g.
 */
using Google.Apis.PeopleService.v1;
using System;

namespace DALRITRO.Helpers.Google
{
    public class GooglePeopleActions
    {
        /// <summary>
        /// Cached client, null until Service is first read.
        /// </summary>
        public PeopleServiceService _Service;

        public GoogleActions g { get; set; }

        /// <summary>
        /// Leaves g null, so g must be assigned before Service is read, or that read fails.
        /// </summary>
        public GooglePeopleActions()
        { }

        public GooglePeopleActions(GoogleActions prmG)
        {
            this.g = prmG;
        }

        public global::Google.Apis.PeopleService.v1.PeopleServiceService Service
        {
            get
            {
                if (_Service == null)
                {
                    _Service = new global::Google.Apis.PeopleService.v1.PeopleServiceService(new global::Google.Apis.Services.BaseClientService.Initializer
                    {
                        HttpClientInitializer = g.UserCredential,
                        BaseUri = g.config.people_base_uri,
                        ApplicationName = g.config.application_name
                    });
                }
                return _Service;
            }
        }

        /// <summary>
        /// For GoogleId "123" it requests "people/123" with only email addresses and returns the
        /// first one flagged primary. It returns an empty string when the person has no addresses
        /// or none is marked primary.
        /// </summary>
        public string GetEmailById(string GoogleId)
        {
            var peopleId = "people/" + GoogleId;
            var request = this.Service.People.Get(peopleId);
            request.PersonFields = "emailAddresses";
            var person = request.Execute();
            string Email = String.Empty;

            if (person.EmailAddresses != null && person.EmailAddresses.Count > 0)
            {
                foreach (var address in person.EmailAddresses)
                {
                    // Primary is a nullable flag; null is treated as not primary.
                    if (address.Metadata.Primary != null)
                    {
                        if (address.Metadata.Primary.Value == true)
                        {
                            Email = address.Value;
                            return Email;
                        }
                    }
                }
            }
            return Email;

        }
    }
}
