// Stand-in for the maker's FSLogging library, which can't be had here: each call writes one line,
// with its level, category and formatted message, to standard error.
using System;

namespace FSLogging
{
    /// <summary>
    /// Logging writes one line per call to standard error.
    /// </summary>
    public static class Logging
    {
        /// <summary>
        /// FSLog
        /// </summary>
        public static void FSLog(Enum category, string message, params object?[] args) => Write("Log", category, message, args);

        /// <summary>
        /// FSLogInformation
        /// </summary>
        public static void FSLogInformation(Enum category, string message, params object?[] args) => Write("Information", category, message, args);

        /// <summary>
        /// FSLogWarning
        /// </summary>
        public static void FSLogWarning(Enum category, string message, params object?[] args) => Write("Warning", category, message, args);

        /// <summary>
        /// FSLogError
        /// </summary>
        public static void FSLogError(Enum category, string message, params object?[] args) => Write("Error", category, message, args);

        /// <summary>
        /// FSLogError for an exception.
        /// </summary>
        public static void FSLogError(Enum category, Exception e) => Write("Error", category, e.ToString());

        /// <summary>
        /// FSLogError for an exception with the caller's message ID.
        /// </summary>
        public static void FSLogError(Enum category, Exception e, uint id) => Write("Error", category, "{0}: {1}", id, e);

        private static void Write(string level, Enum category, string message, params object?[] args)
        {
            string text = message;
            if (args.Length > 0)
            {
                try
                {
                    text = string.Format(message, args);
                }
                catch (FormatException)
                {
                    // A message that is no format string is written as it is, followed by its arguments.
                    text = $"{message} {string.Join(" ", args)}";
                }
            }

            Console.Error.WriteLine($"{level} {category}: {text}");
        }
    }
}
