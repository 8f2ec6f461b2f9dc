/*
 * Contract for signing in and out: the current account and token, plus events that announce a
 * sign-in and a sign-out.
 */
using System;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.Authentication
{
    public interface IAuthenticationService
    {
        /// <summary>
        /// Null while nobody is signed in.
        /// </summary>
        UserAuthenticationContext UserAuthenticationContext { get; }

        event EventHandler UserSignedIn;

        event EventHandler UserSignedOut;

        Task SignInInteractiveAsync();

        Task SignOutAsync();
    }
}
