/*
 * Holds a contact draft as plain string fields and normalises it before use. Normalize trims every
 * field and turns blank values into null. It also rewrites the three email slots as distinct
 * lowercase addresses packed into the lowest slots. GetEmailAddresses builds the same list without
 * changing any property. HasVisibleData tests only a subset of fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Skipper.Agent.Core
{
    public sealed class OutlookContactDraftData
    {
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Suffix { get; set; }
        public string NickName { get; set; }
        public string FullName { get; set; }
        public string CompanyName { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string OfficeLocation { get; set; }
        public string Email1Address { get; set; }
        public string Email2Address { get; set; }
        public string Email3Address { get; set; }
        public string WebPage { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string OtherTelephoneNumber { get; set; }
        public string BusinessFaxNumber { get; set; }
        public string PagerNumber { get; set; }
        public string BusinessAddressStreet { get; set; }
        public string BusinessAddressCity { get; set; }
        public string BusinessAddressState { get; set; }
        public string BusinessAddressPostalCode { get; set; }
        public string BusinessAddressCountry { get; set; }
        public string HomeAddressStreet { get; set; }
        public string HomeAddressCity { get; set; }
        public string HomeAddressState { get; set; }
        public string HomeAddressPostalCode { get; set; }
        public string HomeAddressCountry { get; set; }
        public string OtherAddressStreet { get; set; }
        public string OtherAddressCity { get; set; }
        public string OtherAddressState { get; set; }
        public string OtherAddressPostalCode { get; set; }
        public string OtherAddressCountry { get; set; }
        public string Body { get; set; }

        /// <summary>
        /// Blank or whitespace-only values become null so later checks see a single "absent" value.
        /// Calling Normalize again leaves the result unchanged.
        /// </summary>
        public void Normalize()
        {
            Title = NormalizeScalar(Title);
            FirstName = NormalizeScalar(FirstName);
            MiddleName = NormalizeScalar(MiddleName);
            LastName = NormalizeScalar(LastName);
            Suffix = NormalizeScalar(Suffix);
            NickName = NormalizeScalar(NickName);
            FullName = NormalizeScalar(FullName);
            CompanyName = NormalizeScalar(CompanyName);
            JobTitle = NormalizeScalar(JobTitle);
            Department = NormalizeScalar(Department);
            OfficeLocation = NormalizeScalar(OfficeLocation);
            WebPage = NormalizeScalar(WebPage);
            BusinessTelephoneNumber = NormalizeScalar(BusinessTelephoneNumber);
            MobileTelephoneNumber = NormalizeScalar(MobileTelephoneNumber);
            HomeTelephoneNumber = NormalizeScalar(HomeTelephoneNumber);
            OtherTelephoneNumber = NormalizeScalar(OtherTelephoneNumber);
            BusinessFaxNumber = NormalizeScalar(BusinessFaxNumber);
            PagerNumber = NormalizeScalar(PagerNumber);
            BusinessAddressStreet = NormalizeScalar(BusinessAddressStreet);
            BusinessAddressCity = NormalizeScalar(BusinessAddressCity);
            BusinessAddressState = NormalizeScalar(BusinessAddressState);
            BusinessAddressPostalCode = NormalizeScalar(BusinessAddressPostalCode);
            BusinessAddressCountry = NormalizeScalar(BusinessAddressCountry);
            HomeAddressStreet = NormalizeScalar(HomeAddressStreet);
            HomeAddressCity = NormalizeScalar(HomeAddressCity);
            HomeAddressState = NormalizeScalar(HomeAddressState);
            HomeAddressPostalCode = NormalizeScalar(HomeAddressPostalCode);
            HomeAddressCountry = NormalizeScalar(HomeAddressCountry);
            OtherAddressStreet = NormalizeScalar(OtherAddressStreet);
            OtherAddressCity = NormalizeScalar(OtherAddressCity);
            OtherAddressState = NormalizeScalar(OtherAddressState);
            OtherAddressPostalCode = NormalizeScalar(OtherAddressPostalCode);
            OtherAddressCountry = NormalizeScalar(OtherAddressCountry);
            Body = NormalizeScalar(Body);

            List<string> emails = new List<string>();
            AddDistinctEmail(emails, Email1Address);
            AddDistinctEmail(emails, Email2Address);
            AddDistinctEmail(emails, Email3Address);
            Email1Address = emails.Count > 0 ? emails[0] : null;
            Email2Address = emails.Count > 1 ? emails[1] : null;
            Email3Address = emails.Count > 2 ? emails[2] : null;
        }

        /// <summary>
        /// Gives the same deduplicated, lowercased list as Normalize without modifying the
        /// properties, so it works on drafts that were never normalised.
        /// </summary>
        public IReadOnlyList<string> GetEmailAddresses()
        {
            List<string> emails = new List<string>();
            AddDistinctEmail(emails, Email1Address);
            AddDistinctEmail(emails, Email2Address);
            AddDistinctEmail(emails, Email3Address);
            return emails;
        }

        /// <summary>
        /// Only these eleven fields count. A draft holding just a Department or a
        /// HomeTelephoneNumber returns false. Whitespace-only values count as absent even before
        /// Normalize.
        /// </summary>
        public bool HasVisibleData()
        {
            return !string.IsNullOrWhiteSpace(FullName)
                || !string.IsNullOrWhiteSpace(FirstName)
                || !string.IsNullOrWhiteSpace(LastName)
                || !string.IsNullOrWhiteSpace(Email1Address)
                || !string.IsNullOrWhiteSpace(Email2Address)
                || !string.IsNullOrWhiteSpace(Email3Address)
                || !string.IsNullOrWhiteSpace(CompanyName)
                || !string.IsNullOrWhiteSpace(JobTitle)
                || !string.IsNullOrWhiteSpace(BusinessTelephoneNumber)
                || !string.IsNullOrWhiteSpace(MobileTelephoneNumber)
                || !string.IsNullOrWhiteSpace(BusinessAddressStreet);
        }

        /// <summary>
        /// The first occurrence wins, and blank or null values are ignored.
        /// </summary>
        private static void AddDistinctEmail(List<string> emails, string value)
        {
            if (emails == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // The whole address is lowercased, including the part before the at sign.
            string normalized = value.Trim().ToLowerInvariant();
            for (int index = 0; index < emails.Count; index++)
            {
                if (string.Equals(emails[index], normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            emails.Add(normalized);
        }

        private static string NormalizeScalar(string value)
        {
            // Only the outer whitespace is removed; inner spacing stays. Example: "  Jane  Doe "
            // becomes "Jane  Doe".
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
