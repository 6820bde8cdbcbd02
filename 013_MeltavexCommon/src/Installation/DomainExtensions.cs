/*
 * Extends Domain with a lookup of the domain object's GUID through its LDAP distinguished name.
 */
using System;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;

namespace Meltavex.Common.Installation
{
    public static class DomainExtensions
    {
        public static Guid GetDomainUID(this Domain domain)
        {
            var ad = "LDAP://dc=" + domain.Name.Replace(".", ",dc=");
            Console.WriteLine(ad);
            var en = new DirectoryEntry(ad);
            var data = (byte[])en.Properties["objectGuid"][0];
            return new Guid(data);
        }
    }
}
