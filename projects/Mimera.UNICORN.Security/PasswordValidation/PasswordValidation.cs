using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;


namespace Mimera.UNICORN.Security.PasswordValidation
{

    public class PasswordValidation
    {
        /// <summary>
        /// Only static members exist, and the private constructor prevents instances.
        /// </summary>
        private PasswordValidation()
        {

        }

        ///<summary>
        ///Test if the password fulfill the minimum criteria of strength. Valid is default:
        ///At least 8 characters containing uppercase, lowercase, two digits, and special characters,
        ///beginning and ending with a letter.
        ///Example: Ab12_cdE
        ///</summary>
        public static bool IsValid(string password, bool atLeastOneDigit = true, bool atLeastOneUpperCase = true, bool atLeastOneLowerCase = true, bool atLeastOneSpecialCharacter = true, bool allowedSpecial = false, bool beginAndEndWithLetter = true, bool twoDigits = true, bool noSpecials = false, int minLength = 8, List<string> badPasswords = null)
        {
            string regEx = "^";
            //Digits
            string specials = "";
            if (twoDigits)
            {
                // "(?=(.*[0-9]){2})" requires two digits anywhere, not adjacent. When twoDigits is
                // true, atLeastOneDigit has no effect.
                regEx = regEx + "(?=(.*[0-9]){2})";
            }
            else if (atLeastOneDigit)
            {
                regEx = regEx + "(?=.*[0-9])";
            }

            //UpperCase
            if (atLeastOneUpperCase)
            {
                regEx = regEx + "(?=.*[A-Z])";
            }

            //LowerCase
            if (atLeastOneLowerCase)
            {
                regEx = regEx + "(?=.*[a-z])";
            }
            //Special
            if (!noSpecials)
            {
                if (allowedSpecial)
                {
                    // The trailing "-" is literal here because it ends the character class.
                    specials = @"@._-";
                }
                else
                {
                    // Each pair in the class is a range: !-/, :-@, [-` and {-~. Together they
                    // cover all ASCII punctuation.
                    specials = @"!-/:-@\[-`{-~";
                }
                if (atLeastOneSpecialCharacter)
                {
                    regEx = regEx + "(?=.*[" + specials + "])";
                }

            }


            //Begin and End with Letter
            if (beginAndEndWithLetter)
            {
                // The two boundary letters count toward minLength, so the default of 8 leaves 6 or
                // more middle characters.
                minLength = minLength - 2;
                regEx = regEx + "[a-zA-Z]";
            }

            //Minimum Length
            regEx = regEx + "[A-Za-z0-9" + specials + "]{" + minLength + ",}";


            //End with Letter
            if (beginAndEndWithLetter)
            {
                regEx = regEx + "[a-zA-Z]";
            }

            regEx = regEx + "$";



            Regex passwordRegex = new Regex(regEx);

            bool match = passwordRegex.Matches(password).Count > 0;
            // The password must match an entry exactly, with case, to be rejected.
            if (badPasswords != null && badPasswords.Contains(password))
            {
                match = false;
            }

            return match;
        }
        /// <summary>
        /// Test if the password fulfill the minimum criteria of a unicorn password. 
        /// Easier to validate, no username inside, since it's not secure.
        /// 
        /// 8-15 characters (letters, digits and @._-) starting and ending with a letter, containing lowercase and two digits.
        /// Example: Sample55x
        /// </summary>
        public static bool IsValid(string password, string username)
        {

            // One letter, then 6 to 13 characters, then one letter gives a length of 8 to 15.
            Regex passwordRegex = new Regex("^(?=(.*[0-9]){2})(?=.*[a-z])[a-zA-Z][a-zA-Z0-9@._-]{6,13}[a-zA-Z]$");

            bool match = passwordRegex.Matches(password).Count > 0;
            // The username check is a case-sensitive substring test and is skipped for a null or
            // empty username.
            if (!string.IsNullOrEmpty(username) && password.Contains(username))
            {
                match = false;
            }

            return match;
        }
    }
}
