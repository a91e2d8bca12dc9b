/*
 * Exception type with four constructors forwarding to Exception; the exception-only constructor
 * copies that exception's Message and keeps it as the inner exception.
 */
using System;

namespace IBM.Fenmeto
{
    public class FenmetoException : Exception
    {
        public FenmetoException(String message) : base(message)
        {
        }

        public FenmetoException() : base()
        {
        }

        public FenmetoException(String message, Exception innerException) : base(message, innerException)
        {
        }

        public FenmetoException(Exception ex) : base(ex.Message, ex)
        {
        }
    }
}
