/*
 * Holds the company, date, public key and DLL name that LicenceAddons passes to the add-in licence
 * check.
 */
using Soneta.Types;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek._licence
{
    public class LicenceParams
    {
        public static readonly string Company = "PRIDAREX";
        public static readonly Date Date = new Date(2022, 2, 1);
        public static readonly byte[] PublicKey = new byte[] { 0 };
        public static readonly string DllName = "enova365.Pridarex.GeneratorWydrukPIT";
    }
}
