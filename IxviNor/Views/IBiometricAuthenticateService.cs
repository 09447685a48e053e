using System.Threading.Tasks;

namespace Push
{
    /// <summary>
    /// Implemented by each platform. On Android the result of reading a finger is sent as the
    /// "Auth" message "Success" or "Fail".
    /// </summary>
    public interface IBiometricAuthenticateService
    {
        bool fingerprintEnabled();

        Task<bool> AuthenticateUserIDWithTouchID();

        string GetAuthenticationType();
    }
}
