namespace LordeBex.Shared.Utilities.Authentication.Biometric
{
    /// <summary>
    /// The phone's biometric check. The platform sets Prompt (true when the user passed); without it the phone has
    /// no biometric sensor and the check fails.
    /// </summary>
    public static class BiometricAuthentication
    {
        public static Func<Task<bool>> Prompt { get; set; }

        public static Task<bool> Authenticate() => Prompt?.Invoke() ?? Task.FromResult(false);
    }
}
