/*
 * A modal window that collects the current password and a new password typed twice, and hands them
 * to the caller as SecureString values. Three PasswordBoxHelper instances wrap the three password
 * boxes, and every read and write goes through them except the obsolete string properties. The
 * change button validates the entries and only then closes the window with a true result. The
 * caller reads the passwords through the getters after the dialog closes.
 */
namespace Ellevo.Windows.Controls;

using System;
using System.Security;
using System.Windows;
using QuadeRex.Security;
using Ellevo.Presentation;

public partial class ChangeCredentialsDialog : Window
{
    readonly PasswordBoxHelper _oldPasswordBoxHelper;
    readonly PasswordBoxHelper _newPasswordBox1Helper;
    readonly PasswordBoxHelper _newPasswordBox2Helper;

    public string? ErrorMessage { get; set; }

    public ChangeCredentialsDialog(
        string? errorMessage = null
    ) {
        ErrorMessage = errorMessage;
        _oldPasswordBoxHelper = new PasswordBoxHelper();
        _newPasswordBox1Helper = new PasswordBoxHelper();
        _newPasswordBox2Helper = new PasswordBoxHelper();

        InitializeComponent();

        // The helpers are attached only after InitializeComponent, because the named password
        // boxes do not exist before it runs.
        _oldPasswordBoxHelper.PasswordBox = _oldPassword;
        _newPasswordBox1Helper.PasswordBox = _newPassword1;
        _newPasswordBox2Helper.PasswordBox = _newPassword2;
    }

    void OnChangePasswordButtonClick(object sender, RoutedEventArgs e)
    {
        // Checks run in screen order (old, new, confirmation), so only the first problem found is
        // reported.
        using var oldSecureString = _oldPasswordBoxHelper.GetPassword();
        if (SecureStringHelpers.IsNullOrEmpty(oldSecureString))
        {
            MessageDialog.Show(this, "Current password is required. Please enter it.", "Missing Old Password", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        using var newSecureString1 = _newPasswordBox1Helper.GetPassword();
        if (SecureStringHelpers.IsNullOrEmpty(newSecureString1))
        {
            MessageDialog.Show(this, "New password is required. Please enter it.", "Missing New Password", MessageBoxButton.OK, MessageBoxImage.Warning);
            _newPassword1.Focus();
            return;
        }
        using var newSecureString2 = _newPasswordBox2Helper.GetPassword();
        // A mismatch clears both new boxes, so the user retypes the pair rather than fixing one
        // box against a hidden value.
        if (!SecureStringHelpers.Equals(newSecureString1, newSecureString2))
        {
            MessageDialog.Show(this, "Confirmation password is different from the new password. Please retype both.", "Password Mismatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            _newPassword1.Clear();
            _newPassword2.Clear();
            _newPassword1.Focus();
            return;
        }
        // Setting DialogResult to true tells the code that opened the dialog that the entries
        // passed validation.
        DialogResult = true;
        Close();
    }

    void OnCancelButtonClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public SecureString GetOldPassword()
    {
        return _oldPasswordBoxHelper.GetPassword();
    }

    public void SetOldPassword(SecureString secureString)
    {
        _oldPasswordBoxHelper.SetPassword(secureString);
    }

    public SecureString? GetNewPassword()
    {
        // If the first new box is empty, the confirmation box is used instead. For example, an
        // empty first box and "abc" in the second returns "abc". It returns null only when both
        // boxes are empty.
        SecureString newSecureString = _newPasswordBox1Helper.GetPassword();
        if (newSecureString.Length <= 0)
        {
            newSecureString = _newPasswordBox2Helper.GetPassword();
            if (newSecureString.Length <= 0)
            {
                // Did not enter any new password.
                return null;
            }
        }
        return newSecureString;
    }

    public void SetNewPassword(SecureString secureString)
    {
        _newPasswordBox1Helper.SetPassword(secureString);
        _newPasswordBox2Helper.SetPassword(secureString);
    }

    [Obsolete("This property is not secure and has been deprecated. Use GetOldPassword or SetOldPassword methods instead.")]
    public string OldPassword
    {
        // Unlike the SecureString methods, these properties trim whitespace, so " pw " is read or
        // stored as "pw".
        get => _oldPassword.Password.Trim();
        set => _oldPassword.Password = value.Trim();
    }

    [Obsolete("This property is not secure and has been deprecated. Use GetNewPassword or SetNewPassword methods instead.")]
    public string NewPassword
    {
        get => _newPassword1.Password.Trim();
        // The same trimmed value fills both new boxes, as SetNewPassword does, so a value set here
        // passes the mismatch check.
        set => _newPassword1.Password = _newPassword2.Password = value.Trim();
    }
}
