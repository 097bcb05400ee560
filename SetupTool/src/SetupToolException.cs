/*
 * An exception that carries an error type and optional format arguments along with the user
 * message. The private parameterless constructor means no instance can be created without a
 * message and type.
 */
using System;

namespace SetupTool
{
    internal class SetupToolException : Exception
    {
        public string ApiErrorMessage;
        public SetupToolErrorType ApiErrorType;
        /// <summary>
        /// Only set through the params constructor; it stays null otherwise.
        /// </summary>
        public object[] MessageParams;

        private SetupToolException()
        {
        }

        public SetupToolException(string userMessage, SetupToolErrorType type)
            : base(userMessage)
        {
            ApiErrorMessage = userMessage;
            ApiErrorType = type;
        }

        public SetupToolException(string userMessage, SetupToolErrorType type, params object[] args)
            : base(userMessage)
        {
            ApiErrorMessage = userMessage;
            ApiErrorType = type;
            MessageParams = args;
        }
    }
}
