/*
 * Keeps a password in a SecureString and mirrors it to and from a WPF PasswordBox. The stored copy
 * is the source of truth. Attaching a box, or calling SetPassword or SetPasswordDirect, pushes the
 * stored copy into the box. User edits in the box are copied back by the PasswordChanged handler,
 * which then raises this helper's own event. A counter marks writes made by the helper, so the
 * change event those writes raise synchronously is not fed back into the stored copy.
 */
using System;
using System.Reflection;
using System.Security;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using QuadeRex.Security;

namespace Ellevo.Presentation
{
	public sealed class PasswordBoxHelper : IDisposable
	{
		public delegate void PasswordChangedHandler(PasswordBoxHelper sender);

		private readonly SecureString _password;
		private PasswordBox _passwordBox;
		private int _settingDirectCounter;

		private static readonly Action<PasswordBox, SecureString> __secureStringSetter = MakeSecureStringSetter();

		/// <summary>
		/// Binds the non-public PasswordBox.SetSecurePassword as an open instance delegate: the
		/// null target makes the PasswordBox argument the instance. It runs once, when the static
		/// field is initialised. If reflection fails or the method is absent, it falls back to a
		/// setter that converts the password to a managed string.
		/// </summary>
		private static Action<PasswordBox, SecureString> MakeSecureStringSetter()
		{
			void DefaultSecureStringSetter(PasswordBox passwordBox, SecureString password) => passwordBox.Password = password.ToUnsecureString();

			var pbType = typeof(PasswordBox);
			try
			{
				var pbMethod = pbType.GetMethod("SetSecurePassword", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SecureString) }, null);
				if (pbMethod != null)
				{
					var setter = (Action<PasswordBox, SecureString>)Delegate.CreateDelegate(typeof(Action<PasswordBox, SecureString>), null, pbMethod);
					if (setter != null)
						return setter;
				}
			}
			catch (Exception ex)
			{
				Trace.TraceWarning($"Failed to reflect method on {nameof(PasswordBox)} for setting {nameof(SecureString)} directly: " + ex.ToString());
			}

			// Fall-back in case the alternative method cannot be found in an unexpected scenario (should never happen but be prepared).
			// This will cause creation of excessive copy of the password which is to be avoided. 
			Trace.TraceWarning($"Falling back to insecure method for setting password on a {nameof(PasswordBox)}.");
			return DefaultSecureStringSetter;
		}

		public PasswordBoxHelper()
		{
			_password = new SecureString();
		}

		public PasswordBoxHelper(SecureString password)
		{
			// Copies the argument, so the caller keeps ownership of the SecureString it passed;
			// null starts with an empty password.
			_password = password?.Copy() ?? new SecureString();
		}

		public PasswordBox PasswordBox
		{
			get
			{
				return _passwordBox;
			}
			// Assigning the same box does nothing. The old box is unhooked first so it stops
			// updating this helper, and the stored password is written into the new box before the
			// handler is attached.
			set
			{
				if (value != _passwordBox)
				{
					if (_passwordBox != null)
					{
						_passwordBox.PasswordChanged -= OnPasswordChanged;
					}

					_passwordBox = value;

					if (_passwordBox != null)
					{
						UpdatePasswordBoxValueDirect(_password);

						_passwordBox.PasswordChanged += OnPasswordChanged;
					}
				}
			}
		}

		public event PasswordChangedHandler PasswordChanged;

		/// <summary>
		/// Gets a copy of a curret password as <see cref="SecureString"/> that the caller takes ownership of (i.e. must dispose of).
		/// </summary>
		public SecureString GetPassword()
		{
			// Return a copy if we keep the original to update the password box property directly.
			return _password.GetReadOnlyCopy();
		}

		/// <summary>
		/// Updates a stored password to a copy of the suplied <paramref name="password"/>, then updates a <see cref="PasswordBox"/> if it is not <see langword="null"/>, 
		/// then raises <see cref="PasswordChanged"/> event.
		/// </summary>
		/// <returns><see langword="true"/> if a password value actually changed; otherwise <see langword="false"/>.</returns>
		public bool SetPassword(SecureString password)
		{
			if (TryUpdateStoredPassword(password))
			{
				UpdatePasswordBoxValueDirect(_password);
				PasswordChanged?.Invoke(this);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Updates a stored password to a copy of the suplied <paramref name="password"/>, then updates a <see cref="PasswordBox"/> if is not <see langword="null"/>.
		/// </summary>
		/// <returns><see langword="true"/> if a password value actually changed; otherwise <see langword="false"/>.</returns>
		public bool SetPasswordDirect(SecureString password)
		{
			if (TryUpdateStoredPassword(password))
			{
				UpdatePasswordBoxValueDirect(_password);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Creates a managed string holding the password in plain text.
		/// </summary>
		public string GetUnsecurePassword() => _password.ToUnsecureString();

		/// <summary>
		/// Returns true only when SecureStringHelpers reports different contents, so setting an
		/// equal password leaves the box untouched and raises no event.
		/// </summary>
		private bool TryUpdateStoredPassword(SecureString value)
		{
			if (!SecureStringHelpers.Equals(_password, value))
			{
				// Take ownership of a copy.
				SecureStringHelpers.SetFrom(_password, value);
				return true;
			}

			return false;
		}

		/// <summary>
		/// A counter rather than a flag keeps the guard correct if these writes nest. The finally
		/// block restores it even when the setter throws.
		/// </summary>
		private void UpdatePasswordBoxValueDirect(SecureString password)
		{
			try
			{
				++_settingDirectCounter;
				if (_passwordBox != null)
				{
					__secureStringSetter(_passwordBox, password);
				}
			}
			finally
			{
				--_settingDirectCounter;
			}
		}

		private void OnPasswordChanged(object sender, RoutedEventArgs e)
		{
			// Note: not expecting the password box to be null.
			if (sender == _passwordBox)
			{
				// Do not update helper password while UpdatePasswordBoxValueDirect() is on a call stack,
				// i.e. to prevent eventhough impossible (due single threaded apartment PasswordBox with no locking) recursion.
				if (_settingDirectCounter == 0)
				{
					using (var securePassword = _passwordBox.SecurePassword)
					{
						if (TryUpdateStoredPassword(securePassword))
							PasswordChanged?.Invoke(this);
					}
				}
			}
			else
			{
				// Unhook from any sender except our own PasswordBox in case it was changed by a notification and we didn't detect it.
				if (sender is PasswordBox passwordBox)
					passwordBox.PasswordChanged -= OnPasswordChanged;
			}
		}

		/// <summary>
		/// Clears the stored password before disposing it, and detaches from the box so the box's
		/// later edits no longer reach this helper.
		/// </summary>
		public void Dispose()
		{
			_password.Clear();
			_password.Dispose();

			if (_passwordBox != null)
			{
				_passwordBox.PasswordChanged -= OnPasswordChanged;
				_passwordBox = null;
			}

			GC.SuppressFinalize(this);
		}
	}
}
