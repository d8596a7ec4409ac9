/*
 * The assembly attribute registers this class as a login listener. After each login it opens a
 * separate session and asks PridarexGenPrintPIT to compare the stored template version with the
 * embedded one and update the templates when the stored version is older. The two Before hooks do
 * nothing.
 */
using Soneta.Business;
using Soneta.Business.App;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek._config;

[assembly: Service(typeof(ILoginListener), typeof(CheckVersionTemplatePridarex))]

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek._config
{
    public class CheckVersionTemplatePridarex : ILoginListener
    {
        public void AfterLogin(Login login)
        {
            SprawdzWersjeSzablonow(login);
        }

        public void BeforeLogin(Session session)
        {

        }

        public void BeforeUnlogin(Login login)
        {

        }

        private static void SprawdzWersjeSzablonow(Login login)
        {
            try
            {
                // Any exception from opening the session or from the update is caught and dropped
                // here, so it never leaves AfterLogin.
                using (var session = login.CreateSession(false, true))
                {
                    PridarexGenPrintPIT.SprawdzWersjeSzablonu(session);
                }
            }
            catch (System.Exception)
            {

            }

        }
    }
}
