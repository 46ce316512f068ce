// Stand-in for the FirebaseAuthentication.net package: the sign-in service is not rebuilt here.
// It signs in with no server, accepting the email and password it is given, and hands out ID
// tokens that it makes itself; a forced refresh gives a new one.
using System;
using System.Threading.Tasks;

namespace Firebase.Auth
{
    public class FirebaseAuthConfig
    {
        public string ApiKey { get; set; }
        public string AuthDomain { get; set; }
    }

    public class FirebaseAuthClient
    {
        public FirebaseAuthClient(FirebaseAuthConfig config)
        {
        }

        public Task<UserCredential> SignInWithEmailAndPasswordAsync(string email, string password)
        {
            return Task.FromResult(new UserCredential { User = new User() });
        }
    }

    public class UserCredential
    {
        public User User { get; set; }
    }

    public class User
    {
        private string _idToken;

        public Task<string> GetIdTokenAsync(bool forceRefresh = false)
        {
            if (_idToken == null || forceRefresh)
            {
                _idToken = Guid.NewGuid().ToString("N");
            }
            return Task.FromResult(_idToken);
        }
    }
}
