/*
 * Holds a fixed table of support contacts, one per country code, with names, phone numbers and
 * hours read from TextResources. GetAll builds a new list on every call, and Find searches such a
 * list by code. Nothing is cached, so each call reads the resources again and a caller may change
 * the returned list without affecting other callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FensaZo.Shared.Localization.Resx;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Support phone number and hours for one country, read from the localized resources
    /// (&lt;cc&gt;_country, &lt;cc&gt;_help_phone, &lt;cc&gt;_help_hours).
    /// </summary>
    public class SupportContact
    {
        public string CountryCode { get; private set; }
        public string CountryName { get; private set; }
        public string Phone { get; private set; }
        public string WorkHours { get; private set; }
        public string WorkHours2 { get; private set; }
        /// <summary>
        /// True only when a second set of hours was given and is non-empty; in GetAll only the DE,
        /// FI and DK entries pass one.
        /// </summary>
        public bool HasWorkHours2 => !string.IsNullOrEmpty(WorkHours2);

        /// <summary>
        /// Private, so entries come only from GetAll; the optional fifth argument stays null for
        /// countries with one set of hours.
        /// </summary>
        private SupportContact(string countryCode, string countryName, string phone, string workHours, string workHours2 = null)
        {
            CountryCode = countryCode;
            CountryName = countryName;
            Phone = phone;
            WorkHours = workHours;
            WorkHours2 = workHours2;
        }

        /// <summary>
        /// Every country with a support line, in the order of the resources.
        /// </summary>
        public static List<SupportContact> GetAll()
        {
            // Sixteen entries in a fixed order. The strings are read while the list is built, so a
            // list kept from an earlier call keeps the strings of that moment.
            return new List<SupportContact>
            {
                new SupportContact("US", TextResources.us_country, TextResources.us_help_phone, TextResources.us_help_hours),
                new SupportContact("CA", TextResources.ca_country, TextResources.ca_help_phone, TextResources.ca_help_hours),
                new SupportContact("GB", TextResources.gb_country, TextResources.gb_help_phone, TextResources.gb_help_hours),
                new SupportContact("IE", TextResources.ie_country, TextResources.ie_help_phone, TextResources.ie_help_hours),
                new SupportContact("IN", TextResources.in_country, TextResources.in_help_phone, TextResources.in_help_hours),
                new SupportContact("NO", TextResources.no_country, TextResources.no_help_phone, TextResources.no_help_hours),
                new SupportContact("SE", TextResources.se_country, TextResources.se_help_phone, TextResources.se_help_hours),
                new SupportContact("DE", TextResources.de_country, TextResources.de_help_phone, TextResources.de_help_hours, TextResources.de_help_fri_hours),
                new SupportContact("IT", TextResources.it_country, TextResources.it_help_phone, TextResources.it_help_hours),
                new SupportContact("FR", TextResources.fr_country, TextResources.fr_help_phone, TextResources.fr_help_hours),
                new SupportContact("AU", TextResources.au_country, TextResources.au_help_phone, TextResources.au_help_hours),
                new SupportContact("NZ", TextResources.nz_country, TextResources.nz_help_phone, TextResources.nz_help_hours),
                new SupportContact("FI", TextResources.fi_country, TextResources.fi_help_phone, TextResources.fi_help_hours, TextResources.fi_se_help_hours),
                new SupportContact("DK", TextResources.dk_country, TextResources.dk_help_phone, TextResources.dk_help_hours, TextResources.dk_help_fri_hours),
                new SupportContact("JP", TextResources.jp_country, TextResources.jp_help_phone, TextResources.jp_help_hours),
                new SupportContact("BR", TextResources.br_country, TextResources.br_help_phone, TextResources.br_help_hours),
            };
        }

        /// <summary>
        /// The entry for a two-letter country code (any case); null when there is none.
        /// </summary>
        public static SupportContact Find(string countryCode)
        {
            // A null or empty code returns null at once, without building the list.
            if (string.IsNullOrEmpty(countryCode))
                return null;
            // Codes are compared with OrdinalIgnoreCase, so "gb" finds the GB entry, while a code
            // missing from the table, such as "UK", gives null. Each call builds the whole list
            // again.
            return GetAll().FirstOrDefault(o => o.CountryCode.Equals(countryCode, StringComparison.OrdinalIgnoreCase));
        }
    }
}
