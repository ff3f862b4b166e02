using System.Configuration;

namespace RootPaApp
{
    /// <summary>
    /// Holds the fixed table of known distributor accounts. Each instance reads the passwords from
    /// appSettings again.
    /// </summary>
    public class DistributorRepository
    {
        protected User[] UserBase;

        public DistributorRepository()
        {
            // The application recognises 4 different type of users
            //"Standard", "DEV", "OEM" and "special".
            // Standard - normal user with access to customer availible functions
            // DEV - Approved Developer with access to additional services to implement RootPA
            // OEM - Tablet Manufacturer, with access to additional services and can install trustlets
            // special - Tablet Manufacturer and with access to all services on the service.
            // Their passwords are the appSettings of the same names in the application's config.
            UserBase = new User[] {
                new User("0", ConfigurationManager.AppSettings["0"], false, false),
                new User("Standard", ConfigurationManager.AppSettings["Standard"], false, false),
                new User("DEV", ConfigurationManager.AppSettings["DEV"], false, true),
                new User("OEM", ConfigurationManager.AppSettings["OEM"], true, false),
                new User("special", ConfigurationManager.AppSettings["special"], true, true)
            };
        }

        public bool IsKnownDistributor(string userName, string password)
        {
            for (int i = 0; i < UserBase.Length; i++)
            {
                // The non-short-circuit & compares both fields even when the name differs. A
                // missing appSetting gives a null Password, which Equals never matches.
                if ((userName.Equals(UserBase[i].Username)) & (password.Equals(UserBase[i].Password)))
                {
                    // CurrentUser is static, so the latest successful check replaces it for every
                    // CommonPAWrapper built afterwards.
                    CommonPAWrapper.CurrentUser = UserBase[i];
                    return true;
                }
            }
            return false;
        }
    }
}
