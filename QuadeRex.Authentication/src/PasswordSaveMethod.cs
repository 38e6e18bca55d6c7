namespace QuadeRex.Authentication
{
    /// <summary>
    /// What is saved of the user's credentials; the values are the indexes of the login dialog's choices.
    /// </summary>
    public enum PasswordSaveMethod
    {
        /// <summary>Nothing chosen: only the user name is saved.</summary>
        None = -1,
        /// <summary>The password is not saved.</summary>
        Forgot = 0,
        /// <summary>The password is saved.</summary>
        Remember = 1,
        /// <summary>The password is saved and the user is logged in without the dialog.</summary>
        AutoLogin = 2,
    }
}
