/*
 * Converts between text, UTF-8 bytes and Base64, and also handles a form where the '=' padding is
 * replaced by '-' and later restored. Every method catches its own exceptions and returns an empty
 * string or null instead of throwing, so callers must check the result. The Special pair can be
 * reversed because '-' is not in the standard Base64 alphabet.
 */
using System;
using System.Text;

namespace TCIntegratorCommHelper.Common
{
    public static class BABase64
    {
        /// <summary>
        /// Null text makes GetBytes throw, which lands in the catch and yields an empty string.
        /// </summary>
        public static string Encode(string text)
        {
            try
            {
                var plainTextBytes = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(plainTextBytes);
            }
            catch (Exception ex)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Exception: ").Append(ex.Message);
            }
            return "";
        }
        /// <summary>
        /// Example: "ab" encodes to "YWI=" and comes back as "YWI-". A failure inside Encode
        /// already gives "", and the Replace leaves that unchanged.
        /// </summary>
        public static string EncodeSpecial(string text)
        {
            try
            {
                var plainTextBase64 = Encode(text);
                return plainTextBase64.Replace('=', '-');
            }
            catch (Exception ex)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Exception: ").Append(ex.Message);
            }
            return "";
        }
        /// <summary>
        /// Invalid or null input prints the exception message to the console and returns null, not
        /// an empty array.
        /// </summary>
        public static byte[] Decode(this string base64String)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(base64String);
                return bytes;
            }
            catch (Exception ex)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Exception: ").Append(ex.Message);
                Console.WriteLine(sb.ToString());
            }

            return null;
        }

        /// <summary>
        /// Accepts the '-' padded form produced by EncodeSpecial and restores '=' before decoding.
        /// Failures print and return null, as in Decode.
        /// </summary>
        public static byte[] DecodeStd(this string base64String)
        {
            try
            {
                var newBase64String = base64String.Replace('-', '=');
                byte[] bytes = Convert.FromBase64String(newBase64String);
                return bytes;
            }
            catch (Exception ex)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Exception: ").Append(ex.Message);
                Console.WriteLine(sb.ToString());
            }

            return null;
        }

        /// <summary>
        /// Bad Base64 prints the message and returns an empty string, so "" can mean either empty
        /// text or a failure.
        /// </summary>
        public static string DecodeStr(this string base64String)
        {
            try
            {
                var bval = Convert.FromBase64String(base64String);
                return Encoding.UTF8.GetString(bval);
            }
            catch (Exception ex)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Exception: ").Append(ex.Message);
                Console.WriteLine(sb.ToString());
            }
            return "";
        }
        /// <summary>
        /// Example: "YWI-" becomes "YWI=" and decodes to "ab". DecodeStr handles bad Base64 itself,
        /// so this catch only sees a null argument.
        /// </summary>
        public static string DecodeSpecial(this string base64String)
        {
            try
            {
                string newBase64String = base64String.Replace('-', '=');
                return newBase64String.DecodeStr();
            }
            catch (Exception ex)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Exception: ").Append(ex.Message);
            }
            return "";
        }
    }
}
