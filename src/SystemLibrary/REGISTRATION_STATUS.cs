namespace SystemLibrary
{
    /// <summary>
    /// The registration state of a product.
    /// </summary>
    public enum REGISTRATION_STATUS
    {
        /// <summary>
        /// Set by GetRegistrationStatus. Expired also covers a trial start that cannot be read.
        /// </summary>
        TrialPeriod,
        Registered,
        Expired
    }
}
