using System.Text.RegularExpressions;

namespace GarsaZo.Core.Accounts
{
    /// <summary>
    /// Controlli locali sui dati dell'account, fatti prima di ogni richiesta all'Hub.
    /// </summary>
    public static class AccountValidators
    {
        public const int NicknameMinLength = 3;
        public const int PasswordMinLength = 8;

        private static readonly Regex EmailRx = new Regex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$");

        /// <summary>Plain email syntax on the trimmed text; false for null.</summary>
        public static bool IsEmailValid(string email)
        {
            return email != null && EmailRx.IsMatch(email.Trim());
        }

        public static bool IsNicknameValid(string nickname)
        {
            return nickname != null && nickname.Trim().Length >= NicknameMinLength;
        }

        /// <summary>The password is counted as typed, spaces included.</summary>
        public static bool IsPasswordValid(string password)
        {
            return password != null && password.Length >= PasswordMinLength;
        }

        /// <summary>
        /// Null when the password is strong enough (at least 8 characters, with at least one
        /// letter and one digit), else the message shown to the user.
        /// </summary>
        public static string StrongPasswordMessage(string password)
        {
            if (!IsPasswordValid(password))
                return "La password deve avere almeno 8 caratteri.";
            bool letter = false, digit = false;
            foreach (char c in password)
            {
                if (char.IsLetter(c)) letter = true;
                else if (char.IsDigit(c)) digit = true;
            }
            if (!letter || !digit)
                return "La password deve contenere almeno una lettera e un numero.";
            return null;
        }

        /// <summary>The trimmed nickname; a blank one shows as "Admin" for an admin, else "".</summary>
        public static string DisplayNickname(string nickname, bool isAdmin)
        {
            string n = (nickname ?? "").Trim();
            if (n.Length == 0 && isAdmin) return "Admin";
            return n;
        }

        /// <summary>A session exists exactly when the token is not blank.</summary>
        public static bool HasSessionToken(string token)
        {
            return !string.IsNullOrWhiteSpace(token);
        }
    }
}
