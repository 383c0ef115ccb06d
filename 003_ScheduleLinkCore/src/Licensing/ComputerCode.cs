namespace ScheduleLink.Core.Licensing
{
    using System;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Derives a 16-symbol code from the machine GUID, grouped 4-4-4-4, with a trailing Luhn check
    /// symbol.
    /// </summary>
    public static class ComputerCode
    {
        // The salt is part of the code's definition and must never change, or every computer's code changes.
        public const string Salt = "Brightfold Software computer code v1\n";

        /// <summary>
        /// The base-32 alphabet without I, L, O and U, so symbols cannot be confused when a code is read aloud.
        /// </summary>
        public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>Symbols in a code: 75 bits of identity plus a 5-bit check.</summary>
        public const int Symbols = 16;

        public const string Example = "7K3M-QX9T-2B4N-WH87";

        public static string FromMachineGuid(string machineGuid)
        {
            // Braces, surrounding space and case are removed so that equivalent spellings of one
            // GUID give the same code.
            var guid = NormalizeMachineGuid(machineGuid);
            if (guid.Length == 0)
                throw new ArgumentException("The computer id is empty.", "machineGuid");

            byte[] hash;
            using (var sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Salt + guid));
            }

            var body = new char[Symbols - 1];
            // Fifteen 5-bit groups take the first 75 bits of the hash, most significant bit first.
            for (var i = 0; i < body.Length; i++)
                body[i] = Alphabet[Bits(hash, i * 5, 5)];

            var text = new string(body);
            return Format(text + CheckSymbol(text));
        }

        /// <summary>
        /// Reads a code as a person types or pastes it: spaces, dashes, dots and underscores are ignored, case is ignored,
        /// and the letters I, L and O are read as the digits 1, 1 and 0.
        /// </summary>
        public static bool TryNormalize(string text, out string code, out string problem)
        {
            code = string.Empty;
            problem = string.Empty;
            var value = new StringBuilder(Symbols);
            foreach (var raw in text ?? string.Empty)
            {
                if (raw == '-' || raw == ' ' || raw == '\t' || raw == '_' || raw == '.')
                    continue;
                var c = char.ToUpperInvariant(raw);
                // These mappings only affect letters outside the alphabet, so they never change a
                // valid symbol.
                if (c == 'O') c = '0';
                else if (c == 'I' || c == 'L') c = '1';
                if (Alphabet.IndexOf(c) < 0)
                {
                    problem = "\"" + (text ?? string.Empty).Trim() + "\" is not a computer code: it contains \"" + raw +
                              "\". A computer code has 16 letters and digits, like " + Example + ".";
                    return false;
                }
                value.Append(c);
            }

            if (value.Length != Symbols)
            {
                problem = "\"" + (text ?? string.Empty).Trim() + "\" is not a computer code: it has " + value.Length +
                          " letters and digits, not 16 (like " + Example + ").";
                return false;
            }

            var body = value.ToString();
            if (CheckSymbol(body.Substring(0, Symbols - 1)) != body[Symbols - 1])
            {
                problem = "\"" + (text ?? string.Empty).Trim() + "\" is not a valid computer code: its check character does " +
                          "not match, so a character was mistyped. Ask for the code again (the Copy button in the About / License " +
                          "window copies it exactly).";
                return false;
            }

            code = Format(body);
            return true;
        }

        public static bool IsStandard(string text)
        {
            // True only when the text is already upper-case, dashed and checked exactly as Format
            // writes it.
            return TryNormalize(text, out var code, out var _) && string.Equals(code, text, StringComparison.Ordinal);
        }

        public static string Mask(string code)
        {
            // A formatted code is 19 characters (16 symbols and 3 dashes); only the last group is
            // shown.
            return code != null && code.Length == Symbols + 3 ? "****-****-****-" + code.Substring(15) : "****";
        }

        internal static string NormalizeMachineGuid(string machineGuid)
        {
            return (machineGuid ?? string.Empty).Trim().Trim('{', '}').Trim().ToLowerInvariant();
        }

        /// <summary>A Luhn mod 32 check over the body, so the check is again a base-32 symbol.</summary>
        internal static char CheckSymbol(string body)
        {
            var factor = 2;
            var sum = 0;
            for (var i = body.Length - 1; i >= 0; i--)
            {
                var product = factor * Alphabet.IndexOf(body[i]);
                // Doubling starts at the rightmost body symbol, so the check symbol takes the
                // undoubled position when the full code is verified.
                factor = factor == 2 ? 1 : 2;
                // Digit sum in base 32. For example, 2 × 20 = 40 adds 1 + 8.
                sum += product / Alphabet.Length + product % Alphabet.Length;
            }
            // The outer modulo maps a sum that is a multiple of 32 to '0' instead of index 32.
            return Alphabet[(Alphabet.Length - sum % Alphabet.Length) % Alphabet.Length];
        }

        private static string Format(string s)
        {
            return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4) + "-" + s.Substring(12, 4);
        }

        private static int Bits(byte[] data, int start, int count)
        {
            var result = 0;
            for (var i = 0; i < count; i++)
            {
                var bit = start + i;
                // Reads bits from the most significant bit of each byte first.
                result = (result << 1) | ((data[bit / 8] >> (7 - bit % 8)) & 1);
            }
            return result;
        }
    }
}
