/*
 * Rates password strength with an additive score. ScorePassword walks the password to count
 * character classes, consecutive same-class pairs, inner digits or symbols and repeated
 * characters. It then scans for alphabet, keyboard-row and digit runs and stores all counts in a
 * PasswordStats. PasswordStats turns each count into a bonus or penalty inside getters, with
 * nothing cached; TotalScore sums them and clamps to 0..100, and PasswordStrength maps that to
 * Weak, Good or Strong. Describe combines the strength with MeetsRequirements into a display
 * string and an accept flag.
 */
using System;
using System.Linq;

namespace belmetro.server.Settings
{
    public class PasswordAnalyzer
    {
        /// <summary>
        /// The letter sets include some non-ASCII letters; any character outside all three sets,
        /// such as a space, punctuation or an unlisted letter, counts as a symbol.
        /// </summary>
        private static string PASSWORD_CHARS_LCASE = "abcdefghijklmnopqrstuvwxyzüåäöæø";
        private static string PASSWORD_CHARS_UCASE = "ABCDEFGHIJKLMNOPQRSTUVWXYZÜÅÄÖÆØß";
        private static string PASSWORD_CHARS_NUMERIC = "0123456789";

        /// <summary>
        /// Returns e.g. ("Strength: Good", true) for an accepted password, or "Strength: Weak - not
        /// accepted yet" with false; both parts are read from the same stats object.
        /// </summary>
        public static (string description, bool meetsRequirements) Describe(string password)
        {
            var stats = ScorePassword(password);

            return ("Strength: " + stats.PasswordStrength.ToString() + (stats.MeetsRequirements ? "" : " - not accepted yet"), stats.MeetsRequirements);
        }

        public static PasswordStats ScorePassword(string password)
        {
            char[] charsUCase = PASSWORD_CHARS_UCASE.ToCharArray();
            char[] charsLCase = PASSWORD_CHARS_LCASE.ToCharArray();
            char[] charsNumerics = PASSWORD_CHARS_NUMERIC.ToCharArray();
            var passwordStats = new PasswordStats();
            // A null password throws here; an empty one skips every loop and ends with TotalScore
            // 0, which is Weak.
            passwordStats.Length = password.Length;
            char? prevChar = null;
            double repeatInc = 0;
            int repeatCount = 0;
            for (int i = 0; i < password.Length; i++)
            {
                bool curIsNumeric = false;
                bool curIsSymbol = false;
                // Classes are checked in the order uppercase, lowercase, digit, so each character
                // counts in exactly one. A consecutive pair is counted when the previous character
                // is in the same class, e.g. "ABc" gives one consecutive uppercase pair.
                if (charsUCase.Contains(password[i]))
                {
                    passwordStats.UppercaseLetters++;
                    if (prevChar is not null && charsUCase.Contains(prevChar.Value))
                    {
                        passwordStats.ConsecutiveUppercaseLetters++;
                    }
                }
                else if (charsLCase.Contains(password[i]))
                {
                    passwordStats.LowercaseLetters++;
                    if (prevChar is not null && charsLCase.Contains(prevChar.Value))
                    {
                        passwordStats.ConsecutiveLowercaseLetters++;
                    }
                }
                else if (charsNumerics.Contains(password[i]))
                {
                    curIsNumeric = true;
                    passwordStats.Numbers++;
                    if (prevChar is not null && charsNumerics.Contains(prevChar.Value))
                    {
                        passwordStats.ConsecutiveNumbers++;
                    }
                }
                else
                {
                    curIsSymbol = true;
                    passwordStats.Symbols++;
                }

                if (curIsNumeric || curIsSymbol)
                {
                    // Only inner positions count: in "1ab!" neither the leading 1 nor the trailing
                    // ! adds to MiddleNumbersOrSymbols.
                    if (i > 0 && i < password.Length - 1)
                    {
                        passwordStats.MiddleNumbersOrSymbols++;
                    }
                }

                bool hasRepeatedchar = false;
                 
                // Compares this character with every other position and adds Length divided by the
                // distance for each match, so close repeats weigh more; i != j keeps the divisor
                // nonzero.
                for (int j = 0; j < password.Length; j ++)
                {
                    if (password[i] == password[j] && i!= j)
                    {
                        hasRepeatedchar = true;
                        repeatInc += Math.Abs((double)password.Length / (i - j));
                    }
                }

                // repeatInc carries over from earlier characters and is divided, rounded up, by
                // the count of characters not yet found repeated. For "aab": i=0 adds 3, count 1,
                // ceil(3/2)=2; i=1 adds 3 to make 5, count 2, ceil(5/1)=5; b matches nothing, so
                // RepeatCharactersScore is -5. The zero branch covers every character repeating,
                // as in "aa", avoiding a division by zero.
                if (hasRepeatedchar)
                {
                    repeatCount ++;
                    int uniqueChars = password.Length - repeatCount;
                    repeatInc = uniqueChars != 0 ? Math.Ceiling(repeatInc / uniqueChars) : Math.Ceiling(repeatInc);
                }

                prevChar = password[i];

            }

            passwordStats.LettersOnly = passwordStats.LowercaseLetters + passwordStats.UppercaseLetters == passwordStats.Length;
            passwordStats.NumbersOnly = passwordStats.Numbers == passwordStats.Length;
            // RepeatCharacters counts every character that occurs elsewhere, so "aab" stores 2,
            // not 1. The score is stored already negated, unlike the other scores, which are
            // derived in getters.
            passwordStats.RepeatCharacters = repeatCount;
            passwordStats.RepeatCharactersScore = (int)-repeatInc;

            var lowerPass = password.ToLowerInvariant();

            // Slides a three-letter window over the lowercase set and checks each run and its
            // reverse against the lowercased password. Each window found adds one however often it
            // appears, so "abcd" matches abc and bcd for 2.
            for (int i = 0; i < PASSWORD_CHARS_LCASE.Length - 2; i++)
            {
                string run = PASSWORD_CHARS_LCASE.Substring(i, 3);
                string reversedRun = new string(run.Reverse().ToArray());
                if (lowerPass.IndexOf(run, StringComparison.Ordinal) != -1 ||
                    lowerPass.IndexOf(reversedRun, StringComparison.Ordinal) != -1)
                {
                    passwordStats.SequentialLetters++;
                }
            }

            var qwertyKeys = "qwertyuiopåasdfghjklöäzxcvbnm";
            // Both layouts have the same length, so the same index slices both strings. Windows
            // cross row ends, and keyboard runs also add to SequentialLetters, e.g. "qwerty"
            // matches qwe, wer, ert and rty for 4.
            var qwertzKeys = "qwertzuiopüasdfghjklöäyxcvbnm"; 

            for (int i = 0; i < qwertyKeys.Length - 2; i++)
            {

                string qwertyRun = qwertyKeys.Substring(i, 3);
                string qwertyReversed = new string(qwertyRun.Reverse().ToArray());
                string qwertzRun = qwertzKeys.Substring(i, 3);
                string qwertzReversed = new string(qwertzRun.Reverse().ToArray());


                if (lowerPass.IndexOf(qwertyRun, StringComparison.Ordinal) != -1 ||
                    lowerPass.IndexOf(qwertyReversed, StringComparison.Ordinal) != -1 ||
                    lowerPass.IndexOf(qwertzRun, StringComparison.Ordinal) != -1 ||
                    lowerPass.IndexOf(qwertzReversed, StringComparison.Ordinal) != -1
                    )
                {
                    passwordStats.SequentialLetters++;
                }
            }

            // Digit runs use two-character windows, nine in all, against the original password, so
            // "123" matches 12 and 23 for a SequentialNumbers of 2.
            for (int i = 0; i < (PASSWORD_CHARS_NUMERIC.Length - 1); i++)
            {
                string seq = PASSWORD_CHARS_NUMERIC.Substring(i, 2);
                string reversedSeq = new string(seq.Reverse().ToArray());
                if (password.IndexOf(seq, StringComparison.Ordinal) != -1 ||
                    password.IndexOf(reversedSeq, StringComparison.Ordinal) != -1)
                {
                    passwordStats.SequentialNumbers++;
                }
            }

            return passwordStats;

        }
    }

    /// <summary>
    /// ScorePassword sets the raw counts; the ...Score members turn each count into points,
    /// positive for variety and negative for patterns.
    /// </summary>
    public class PasswordStats
    {

        /// <summary>
        /// Policy thresholds read by the requirement getters: at least 8 characters and 3 of the 4
        /// character classes.
        /// </summary>
        public int RequiredMinLength { get; set; } = 8;
        public int RequiredSymbolCategories { get; set; } = 3;

        public PasswordStrength RequiredStrength { get; set; } = PasswordStrength.Good;
        /// <summary>
        /// True only with at least RequiredMinLength characters, at least RequiredSymbolCategories
        /// of upper, lower, digit and symbol, and a strength of Good or better, that is a
        /// TotalScore of 50 or more.
        /// </summary>
        public bool MeetsRequirements {
            get
            {
                int currentSymbolCategories = 0;
                if (UppercaseLetters > 0) {
                    currentSymbolCategories ++;
                    }
                if (LowercaseLetters > 0) {
                    currentSymbolCategories ++;
                    }
                if (Numbers > 0) {
                    currentSymbolCategories ++;
                    }
                if (Symbols > 0) {
                    currentSymbolCategories ++;
                    }

                if (Length >= RequiredMinLength && currentSymbolCategories >= RequiredSymbolCategories && (int)PasswordStrength >= (int)PasswordStrength.Good)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Counts the classes present, plus one when Length is strictly greater than
        /// RequiredMinLength. An 8-character password with all four classes gives 4; a 9-character
        /// one gives 5.
        /// </summary>
        public int Requirements
        {
            get
            {
                int currentSymbolCategories = 0;
                if (UppercaseLetters > 0) {
                    currentSymbolCategories++;
                    }
                if (LowercaseLetters > 0) {
                    currentSymbolCategories++;
                    }
                if (Numbers > 0) {
                    currentSymbolCategories++;
                    }
                if (Symbols > 0) {
                    currentSymbolCategories++;
                    }
                if (Length > RequiredMinLength) {
                    currentSymbolCategories++;
                    }
                
                return currentSymbolCategories;
            }
        }

        /// <summary>
        /// Gives points only when both the minimum length and the class count are met: (classes +
        /// 1) * 2, so 8 for three classes and 10 for four; otherwise 0.
        /// </summary>
        public int RequirementsScore
        {
            get
            {
                int currentSymbolCategories = 0;
                if (UppercaseLetters > 0) {
                    currentSymbolCategories++;
                    }
                if (LowercaseLetters > 0) {
                    currentSymbolCategories++;
                    }
                if (Numbers > 0) {
                    currentSymbolCategories++;
                    }
                if (Symbols > 0) {
                    currentSymbolCategories++;
                    }
                if (Length >= RequiredMinLength && currentSymbolCategories >= RequiredSymbolCategories)
                {
                    currentSymbolCategories++;
                    return currentSymbolCategories * 2;    
                }
                
                return 0;
            }
        }

        public int Length { get; set; }
        public int LengthScore
        {
            get
            {
                // Integer division makes this half the squared length, rounded up: 8 gives 64 - 32
                // = 32, 9 gives 81 - 40 = 41. From 15 characters on (225 - 112 = 113), this alone
                // exceeds the 100 cap.
                return Length * Length - Length * Length / 2;
            }
        }

        public int UppercaseLetters { get; set; }

        public int UppercaseLettersScore
        {
            get
            {
                // Rewards the characters that are not uppercase, and only if at least one
                // uppercase letter exists: "Password1" gives (9 - 1) * 2 = 16.
                if (UppercaseLetters > 0)
                {
                    return (Length - UppercaseLetters) * 2;
                }
                return 0;
            }
        }

        public int LowercaseLetters { get; set; }

        public int LowercaseLettersScore
        {
            get
            {
                if (LowercaseLetters > 0)
                {
                    return (Length - LowercaseLetters) * 2;
                }
                return 0;
            }
        }

        public int Numbers { get; set; }
        public int NumbersScore
        {
            get
            {
                // An all-digit password earns nothing here and is penalised by NumbersOnlyScore
                // instead.
                if (Numbers != Length)
                {
                    return Numbers * 3;
                }
                return 0;
            }
        }

        public int Symbols { get; set; }
        public int SymbolsScore
        {
            get
            {
                return Symbols * 6;
            }
        }

        public int MiddleNumbersOrSymbols { get; set; }
        public int MiddleNumbersOrSymbolsScore
        {
            get
            {
                return MiddleNumbersOrSymbols * 2;
            }
        }

        public bool LettersOnly { get; set; }
        public int LettersOnlyScore
        {
            get
            {
                // An empty password sets both LettersOnly and NumbersOnly, since 0 equals 0, but
                // the penalty is then -0.
                if (LettersOnly)
                {
                    return -Length;
                }
                return 0;
            }
        }

        public bool NumbersOnly { get; set; }
        public int NumbersOnlyScore
        {
            get
            {
                if (NumbersOnly)
                {
                    return -Length;
                }
                return 0;
            }
        }

        public int ConsecutiveUppercaseLetters { get; set; }
        public int ConsecutiveUppercaseLettersScore
        {
            get
            {
                return -ConsecutiveUppercaseLetters * 2;
            }
        }

        public int ConsecutiveLowercaseLetters { get; set; }
        public int ConsecutiveLowercaseLettersScore
        {
            get
            {
                return -ConsecutiveLowercaseLetters * 2;
            }
        }

        public int ConsecutiveNumbers { get; set; }
        public int ConsecutiveNumbersScore
        {
            get
            {
                return -ConsecutiveNumbers * 3;
            }
        }

        public int SequentialLetters { get; set; }
        public int SequentialLettersScore
        {
            get
            {
                return -SequentialLetters * 6;
            }
        }

        public int SequentialNumbers { get; set; }
        public int SequentialNumbersScore
        {
            get
            {
                return -SequentialNumbers * 6;
            }
        }

        public int RepeatCharacters { get; set; }
        /// <summary>
        /// Already negative when ScorePassword sets it, so it is added like the other penalties.
        /// </summary>
        public int RepeatCharactersScore { get; set; }

        public int TotalScore
        {
            get
            {
                // Worked example "Password1": length 41, uppercase 16, lowercase 4, digits 3,
                // requirements 8, six consecutive lowercase pairs -12, repeated s -2, giving 58.
                int score =
                     LengthScore +
                     UppercaseLettersScore +
                     LowercaseLettersScore +
                     NumbersScore +
                     SymbolsScore +
                     MiddleNumbersOrSymbolsScore +
                     RequirementsScore +
                     LettersOnlyScore +
                     NumbersOnlyScore +
                     ConsecutiveUppercaseLettersScore +
                     ConsecutiveLowercaseLettersScore +
                     ConsecutiveNumbersScore +
                     SequentialLettersScore +
                     SequentialNumbersScore +
                     RepeatCharactersScore +
                     0;

                if (score < 0)
                {
                    score = 0;
                }

                if (score > 100)
                {
                    score = 100;
                }
                return score;
            }
        }

        public PasswordStrength PasswordStrength
        {
            get
            {
                // Below 50 is Weak, 50 to 74 is Good, and 75 and up is Strong. TotalScore
                // recomputes every score on each of these comparisons.
                if (TotalScore >= 0 && TotalScore < 50)
                {
                    return PasswordStrength.Weak;
                }

                if (TotalScore >= 50 && TotalScore < 75)
                {
                    return PasswordStrength.Good;
                }

                return PasswordStrength.Strong;
            }
        }

    }
}
