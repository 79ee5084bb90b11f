// Stand-in for the Google Data API's contacts client (not served): Google's contacts service and its
// sign-in can't be had. GetContacts answers from a local contacts file that the program's appSetting
// "GoogleContacts" names, one contact a line: "Full name|picture file|rel=number|rel=number...",
// picture files relative to the contacts file. It refuses, as a failed sign-in would, when the user
// name or the file is missing. Only the members that the program calls are here.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;

namespace Google.GData.Client
{
    public class RequestSettings
    {
        public RequestSettings(string applicationName, string userName, string passWord)
        {
            Application = applicationName;
            UserName = userName;
        }

        public string Application { get; }

        internal string UserName { get; }
    }

    public class Feed<T>
    {
        internal Feed(IEnumerable<T> entries)
        {
            Entries = entries;
        }

        public IEnumerable<T> Entries { get; }
    }

    public class Service
    {
        /// <summary>Opens the resource at the URI: here, a picture file.</summary>
        public Stream Query(Uri queryUri) => File.OpenRead(queryUri.LocalPath);
    }
}

namespace Google.GData.Contacts
{
    public class ContactsService : Service
    {
    }
}

namespace Google.GData.Extensions
{
    public class Name
    {
        public string FullName { get; set; }
    }

    public class PhoneNumber
    {
        public string Rel { get; set; }

        public string Value { get; set; }
    }
}

namespace Google.Contacts
{
    public class Contact
    {
        public Name Name { get; } = new Name();

        public List<PhoneNumber> Phonenumbers { get; } = new List<PhoneNumber>();

        public Uri PhotoUri { get; set; }
    }

    public class ContactsRequest
    {
        private readonly RequestSettings settings;

        public ContactsRequest(RequestSettings settings)
        {
            this.settings = settings;
        }

        public ContactsService Service { get; } = new ContactsService();

        public Feed<Contact> GetContacts()
        {
            string file = ConfigurationManager.AppSettings["GoogleContacts"];
            if (string.IsNullOrEmpty(settings.UserName) || string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                throw new UnauthorizedAccessException("Invalid credentials");
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(file));
            var contacts = new List<Contact>();
            foreach (string line in File.ReadAllLines(file).Where(l => l.Trim() != ""))
            {
                string[] fields = line.Split('|');
                var contact = new Contact();
                contact.Name.FullName = fields[0];
                if (fields.Length > 1 && fields[1] != "")
                {
                    contact.PhotoUri = new Uri(Path.Combine(folder, fields[1]));
                }
                foreach (string phone in fields.Skip(2))
                {
                    int equals = phone.IndexOf('=');
                    contact.Phonenumbers.Add(new PhoneNumber { Rel = phone.Substring(0, equals), Value = phone.Substring(equals + 1) });
                }
                contacts.Add(contact);
            }
            return new Feed<Contact>(contacts);
        }
    }
}
