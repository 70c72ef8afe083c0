// Stand-in for Unity Services Authentication, written here from the game's callers; not the maker's code.
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    /// <summary>Player sign-in; it needs Unity Services, which cannot start here, so signing in fails.</summary>
    public class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public bool IsSignedIn => false;
        public string PlayerId => null;

        /// <summary>
        /// Always fails here; Unity's signs in.
        /// </summary>
        public Task SignInAnonymouslyAsync()
            => Task.FromException(new RequestFailedException(0, "Cannot sign in: Unity Services are not initialized."));
    }
}
