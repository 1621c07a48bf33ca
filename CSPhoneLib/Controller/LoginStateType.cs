/*
 * Lists four login states: Processing, NotLoggedIn, Unavailable and Active.
 */
namespace CSPhone.Controller
{
    public enum LoginStateType
    {
        Processing,
        NotLoggedIn,
        Unavailable,
        Active
    }
}
