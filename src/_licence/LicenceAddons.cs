/*
 * Runs the add-in licence check for this DLL through Login.CheckAddinLicence, with the parameters
 * from LicenceParams. The Context and Login overloads differ only in where the Login comes from.
 * Both skip the check when licencjonowanie is false, which nothing shown ever sets.
 */
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Licence;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek._licence
{
    public class LicenceAddons
    {
        static bool licencjonowanie = true;

        private static void CheckLicenses(Login login, string name)
        {
            login.CheckAddinLicence(LicenceParams.Company, name, LicenceParams.PublicKey, LicenceParams.Date, true);
        }
        public static void CheckLicence(Context cx)
        {
            if (licencjonowanie)
            {
                CheckLicenses(cx.Login, LicenceParams.DllName);
            }
        }
        public static void CheckLicence(Login login)
        {
            if (licencjonowanie)
            {
                CheckLicenses(login, LicenceParams.DllName);
            }
        }
    }
}
