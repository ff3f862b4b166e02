using System.ServiceModel;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;

namespace RootPaApp
{
    /// <summary>
    /// Distributor Validator Class
    /// This is used to validate the distributor credentials
    /// </summary>
    public class DistributorValidator : System.IdentityModel.Selectors.UserNamePasswordValidator
    {
        /// <summary>
        /// Validate() method is called by the windows service when the client sends a username and password.
        /// The source of the called validation method is System.IdentityModel.Selectors.UserNamePasswordValidator
        /// 
        /// The function checks the username and password given by the distributor.
        /// Simples place to add authentication code to check distributor identity
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public override void Validate(string userName, string password)
        {
            // Rejects null or empty input first, because IsKnownDistributor calls Equals on
            // userName and password.
            if ((string.IsNullOrEmpty(userName)) || (string.IsNullOrEmpty(password)))
                throw new SecurityTokenException("Username and password required");

            DistributorRepository repo = new DistributorRepository();
            // A successful check also sets CommonPAWrapper.CurrentUser as a side effect.
            if (!repo.IsKnownDistributor(userName,password))
                throw new FaultException(string.Format("Wrong username ({0}) or password ", userName));
        }
    }
}
